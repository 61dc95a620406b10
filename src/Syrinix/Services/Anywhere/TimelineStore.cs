using Microsoft.Data.Sqlite;
using System;

namespace Syrinix.Services.Anywhere;

/// <summary>
/// Anywhere 시간 사이트맵 레코드.
///   • Moment        — 앱 방문 구간(프로세스·앱·제목·URL·상황·텍스트).
///   • ActivityEvent — Moment 에 속한 활동 이벤트(종류·태그·라벨·상세).
///   • CopilotTask   — 내 작업 목록(마감·완료·알림 여부).
/// </summary>
public sealed record Moment(long Id, DateTime Start, DateTime End,
    string Process, string App, string Title, string Url, string Situation, string Text)
{
    /// <summary>타임라인 라벨 — 예: "YouTube" / "YouTube › 강의 영상".</summary>
    public string Label => App + (Title.Length > 0 && !Title.Equals(App, StringComparison.OrdinalIgnoreCase) ? " › " + Title : "");
}

/// <summary>
/// Tied to its visit only by MomentId; no Moment reference is held.
/// </summary>
public sealed record ActivityEvent(long Id, DateTime Time, long MomentId, string Process,
    string Kind, string Tag, string Label, string Detail);

/// <summary>
/// Due may be null. Done and Notified are independent flags, so either can be set alone.
/// </summary>
public sealed record CopilotTask(long Id, DateTime Created, DateTime? Due, string Text,
    string Source, bool Done, bool Notified);
