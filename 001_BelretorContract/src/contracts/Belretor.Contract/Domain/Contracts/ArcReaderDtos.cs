namespace Belretor.Domain.Contracts;

/// <summary>Kapitel, das beim Einladungszeitpunkt eingefroren wurde.</summary>
public sealed record ArcSnapshotChapterDto(Guid? ChapterId, int SortOrder, string Title);

/// <summary>Beta-Leser:in einer Runde. Der Einladungstoken wird außerhalb der Erstellung nie mit ausgegeben.</summary>
/// <param name="MailedAt">
///     Wann der Einladungslink zuletzt per E-Mail verschickt wurde — null, solange er noch nicht
///     zugestellt wurde. Quelle ist die Mail-Outbox, kein eigenes Feld.
/// </param>
/// <param name="MailStatus">
///     Zustellstatus derselben Zeile, für die Sendeschaltfläche und die Fehleranzeige. Null, solange
///     nie versucht wurde — bestehende Einladungen vor der Smtp-Kette haben so keinen Status erfunden,
///     sondern gar keinen.
/// </param>
/// <param name="MailCode">Stabiler Fehlercode bei Fehlschlag, sonst null (Contract §5).</param>
/// <param name="CanSend">
///     Ob für diese Einladung gerade ein erneuter Versand ausgelöst werden kann — serverseitig
///     festgelegt, siehe ArcReaderSendService.
/// </param>
public sealed record ArcReaderDto(
    Guid Id,
    Guid RoundId,
    string Name,
    string Email,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? OpenedAt,
    DateTimeOffset? RevokedAt,
    DateTimeOffset? MailedAt = null,
    string? MailStatus = null,
    string? MailCode = null,
    bool CanSend = false);

/// <summary>
///     Antwort auf POST /api/arc-rounds/{roundId}/readers. Enthält den Rohtoken genau einmal —
///     genau aus diesem Grund wird sie nie versioniert zwischengespeichert.
/// </summary>
/// <param name="InviteUrl">
///     Fertige Lesevorschau-URL für die Weitergabe außerhalb dieser Sitzung; null, solange die
///     öffentliche Basis-URL noch nicht konfiguriert ist.
/// </param>
/// <param name="MailStatus">
///     Ergebnis der sofortigen Einladungsmail — Contract v1.7.0, §5: die Einladung ist auch ohne
///     Zustellbetrieb anlegbar, der Link kommt dann aus der Antwort statt aus dem Postfach.
/// </param>
public sealed record ArcReaderCreatedDto(
    Guid Id,
    Guid RoundId,
    string Name,
    string Email,
    string Status,
    string Token,
    string InvitePath,
    DateTimeOffset CreatedAt,
    string? InviteUrl = null,
    string? MailStatus = null,
    string? MailCode = null,
    string? MailMessage = null);
