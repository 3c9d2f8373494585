using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Mail;
using System.IO.Pipes;

namespace SharedDesktop;

/// <summary>
/// Durable local-maintainer feedback. Raw wording and complete product/version provenance are retained.
/// </summary>
public sealed record FeedbackRecord(
    string Id,
    string Product,
    string Version,
    string Context,
    string Text,
    DateTimeOffset Created,
    string Status = "Captured for next-build review");
