/*
 * Runs the gateway's local HTTP hosts on Kestrel and relays one upstream streaming reply to a
 * client. StartAsync always stops the running app first, then builds and starts a new one whose
 * routes share a request middleware. Both StartAsync and StopAsync record the result in Error or
 * webApp and then raise onChanged. WaitForCodeAsync starts a separate app once, behind logGate,
 * and caches its base URL. ReportFailureAsync converts upstream event lines into the client's
 * stream format while a heartbeat runs beside it, then writes one log entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Syrinix.Services;

namespace Syrinix.Services.Gateway;

internal sealed partial class ApiHost : IAsyncDisposable
{
public async Task<string> WaitForCodeAsync()
{
	// logGate makes concurrent callers wait, so only the first caller builds the app and later
	// callers get the cached URL.
	await logGate.WaitAsync();
	try
	{
		if (CodeUrl is not null) { return CodeUrl; }
		WebApplicationBuilder b = WebApplication.CreateSlimBuilder(new WebApplicationOptions
		{
			ContentRootPath = AppPaths.DataDir
		});
		b.Logging.ClearProviders();
		b.WebHost.ConfigureKestrel(CachedDelegates.Instance.ConfigureServerLimits);
		WebApplication app = b.Build();
		app.Use(RunWithTimeoutAsync);
		app.MapPost(Assets.UiText.BHP(), ProxyAsync);
		app.MapPost(Assets.UiText.BHp(), HandleHealthAsync);
		app.MapMethods(Assets.UiText.BIy(), new[] { Assets.UiText.BIZ(), Assets.UiText.BIz() }, (Func<IResult>)CachedDelegates.Instance.OkResult);
		app.MapPost(Assets.UiText.aqV(), HandleCallbackAsync);
		await app.StartAsync();
		this.serverApp = app;
		// Only the first bound address is kept, with trailing slashes removed.
		this.CodeUrl = app.Urls.First().TrimEnd('/');
		return CodeUrl;
	}
	finally
	{
		logGate.Release();
	}
}

public async Task StopAsync()
{
	// The field is cleared before any await, so a second call made during the stop finds null and
	// does nothing.
	WebApplication? webApplication = webApp;
	webApp = null;
	if (webApplication != null)
	{
		// Stop waits at most 2000 ms, and any error is ignored. The app is disposed whether or not
		// the stop finished.
		try
		{
			using CancellationTokenSource timeout = new CancellationTokenSource(2000);
			await webApplication.StopAsync(timeout.Token);
		}
		catch
		{
		}
		await webApplication.DisposeAsync();
	}
	// Listeners are told even when nothing was running.
	this.onChanged?.Invoke();
}

/// <summary>프록시를 기동한다.</summary>
public async Task StartAsync()
{
	// A restart first stops the app that is running.
	await StopAsync();
	this.Error = null;
	try
	{
		WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
		{
			ContentRootPath = AppPaths.DataDir
		});
		builder.Logging.ClearProviders();
		builder.WebHost.ConfigureKestrel(ConfigureKestrel);
		WebApplication app = builder.Build();
		app.Use(RunWithBodyLimitAsync);
		Func<IResult> capabilities = CachedDelegates.Instance.BuildCapabilitiesResult;
		app.MapGet(Assets.UiText.Hs(), capabilities);
		app.MapGet(Assets.UiText.Ft(), capabilities);
		app.MapGet(Assets.UiText.BHo(), (Func<HttpContext, IResult>)ListModels);
		app.MapGet(Assets.UiText.BIX(), (Func<string, IResult>)GetModel);
		app.MapPost(Assets.UiText.aDW(), HandleEnableAsync);
		app.MapPost(Assets.UiText.aDw(), HandleDisableAsync);
		app.MapPost(Assets.UiText.BHP(), ProxyAsync);
		app.MapPost(Assets.UiText.BHp(), HandleHealthAsync);
		app.MapPost(Assets.UiText.BHQ(), HandleAsync);
		app.MapPost(Assets.UiText.BHq(), HandleCallbackAsync);
		app.MapGet(Assets.UiText.BHR(), ListCollectionsAsync);
		app.MapGet(Assets.UiText.BHr(), ServeDocumentsAsync);
		app.MapPost(Assets.UiText.BHS(), ServeSearchAsync);
		await app.StartAsync();
		this.webApp = app;
	}
	catch (Exception exc)
	{
		// IO and socket failures, including a socket failure wrapped as the inner exception,
		// become a message built around the configured ApiPort. Any other failure shows its own
		// message.
		this.Error = ((exc is not IOException && exc is not SocketException && exc.InnerException is not SocketException) ? exc.Message : $"{Assets.UiText.BIx()}{_settings.Value.ApiPort}{Assets.UiText.BIY()}");
		webApp = null;
	}
	this.onChanged?.Invoke();
}

private async Task ReportFailureAsync(HttpContext context, Stopwatch watch, HttpResponseMessage upstream, string model, string upstreamModel)
{
	RequestScope scope = new RequestScope();
	scope.Context = context;
	scope.Token = scope.Context.RequestAborted;
	scope.Context.Response.StatusCode = 200;
	scope.Context.Response.ContentType = Assets.UiText.BIP();
	scope.Context.Response.Headers.CacheControl = Assets.UiText.ast();
	// A missing or non-integer header gives 0.
	int estimated = upstream.Headers.TryGetValues(Assets.UiText.BiA(), out IEnumerable<string>? headerValues) && int.TryParse(headerValues.FirstOrDefault(), out int headerTokens) ? headerTokens : 0;
	MessageConverter.StreamEventWriter writer = new MessageConverter.StreamEventWriter(model, estimated);
	// Writes go through this one-slot gate, since the heartbeat and the relay loop both write.
	scope.Gate = new SemaphoreSlim(1, 1);
	scope.Timer = Stopwatch.StartNew();
	scope.CancellationSource = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
	try
	{
		Task heartbeatTask = Task.CompletedTask;
		double contextUsedFraction = 0.0;
		try
		{
			try
			{
				await scope.WriteChunk(writer.StartMessage());
				heartbeatTask = Task.Run(scope.RunHeartbeat, scope.CancellationSource.Token);
				await using Stream upstreamStream = await upstream.Content.ReadAsStreamAsync(scope.Token);
				using StreamReader reader = new StreamReader(upstreamStream, Encoding.UTF8);
				while (await reader.ReadLineAsync(scope.Token) is string line)
				{
					if (!line.StartsWith(Assets.UiText.Bhk(), StringComparison.Ordinal))
					{
						continue;
					}
					JsonObject? parsed;
					try
					{
						// Skips the first six characters and parses the rest. Lines that are
						// malformed or are not JSON objects are skipped.
						parsed = JsonNode.Parse(line.Substring(6)) as JsonObject;
					}
					catch (JsonException)
					{
						continue;
					}
					if (parsed == null)
					{
						continue;
					}
					if (parsed[Assets.UiText.aDQ()]?[Assets.UiText.aDr()] is JsonValue { } promptTokensNode && promptTokensNode.TryGetValue<double>(out var promptTokens))
					{
						// The latest prompt-token count wins, stored as is.
						contextUsedFraction = promptTokens;
					}
					await scope.WriteChunk(writer.ConvertChunk(parsed));
				}
				await scope.WriteChunk(writer.Finish());
			}
			catch (OperationCanceledException)
			{
				// A client disconnect is logged with status 499 and zero usage. The finally block
				// still stops the heartbeat.
				AppendLog(BuildLogEntry(scope.Context, 499, watch.Elapsed.TotalMilliseconds, 0, 0, 0.0, true, Assets.UiText.BHm()));
				return;
			}
		}
		finally
		{
			// Cancelling the linked source ends the heartbeat, and its ending or failure is
			// awaited and ignored.
			scope.CancellationSource.Cancel();
			try
			{
				await heartbeatTask;
			}
			catch
			{
			}
		}
		JsonObject usageSeen = MessageConverter.ReadUsage(writer.UsageSeen);
		// The log entry sums the first two usage fields and passes the third on its own.
		AppendLog(BuildLogEntry(scope.Context, 200, watch.Elapsed.TotalMilliseconds, usageSeen[Assets.UiText.ack()]!.GetValue<int>() + usageSeen[Assets.UiText.acl()]!.GetValue<int>(), usageSeen[Assets.UiText.acM()]!.GetValue<int>(), contextUsedFraction, true, upstreamModel));
	}
	finally
	{
		scope.CancellationSource?.Dispose();
	}
}
}
