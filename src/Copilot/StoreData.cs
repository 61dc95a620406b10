/*
 * Defines the JSON shape that RemoteStore reads from and writes to disk, and an exception that
 * carries a code alongside its message.
 */
#nullable enable
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syrinix.Services.Remote;
namespace Copilot;
sealed class StoreException(string code,string message):Exception(message){public string Code=>code;}

sealed class StoreData
{
    public string Identity { get; set; } = "";    // DP-protected PKCS#8 P-256 private key, base64
    public List<RemoteDevice> Devices { get; set; } = new();
}
