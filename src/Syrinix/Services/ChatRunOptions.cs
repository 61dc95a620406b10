namespace Syrinix.Services;

/// <summary>
/// Per-run capability toggles passed with every chat request (not stored in a preset).
/// <see cref="Effort"/> is one of <c>low</c>, <c>medium</c>, <c>high</c>; <see cref="Thinking"/> is model hidden
/// chain-of-thought. <see cref="Knowledge"/> is a four-level
/// research posture (<c>none</c>/<c>concise</c>/<c>balanced</c>/<c>exhaustive</c>) that biases the model toward, or away
/// from, consulting the user's ingested sources.
/// <see cref="Web"/> injects fetched search snippets; <see cref="WebDepth"/> is absent, unknown, or blank, which reads as <c>basic</c>, or <c>basic</c>/<c>normal</c>/<c>max</c> to pick the retrieval depth.
/// <see cref="Json"/> requests a JSON-object answer from the
/// server (forced when a <see cref="JsonSchema"/> name is given). <see cref="Sampling"/>, when non-empty, overrides a
/// selected preset's sampling for this run only. <see cref="Refine"/> is an extra follow-up critique/revise pass.
/// <see cref="FollowUps"/> asks the model to end with up to three next questions.
/// </summary>
public sealed record ChatRunOptions(bool Thinking, string Effort, string Knowledge, bool Web, string WebDepth, bool Json, string? JsonSchema, SamplingOptions Sampling, int Refine, bool FollowUps = false);
