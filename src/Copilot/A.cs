#nullable enable
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syrinix.Services.Remote;
namespace Copilot;
/// <summary>
/// Code holds the short reason key; the second argument becomes the exception message.
/// </summary>
sealed class StoreException(string r,string s):Exception(s){public string Code=>r;}

sealed class StoreData
{
    public string Identity { get; set; } = "";    // DP-protected PKCS#8 P-256 private key, base64
    public List<RemoteDevice> Devices { get; set; } = new();
}
