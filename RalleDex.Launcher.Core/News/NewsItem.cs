/*
 * One news entry as the launcher lists it: title, date, short text and an optional link.
 */
namespace RalleDex.Launcher.Core.News;

public sealed record NewsItem(string Title, DateTimeOffset Date, string Text, Uri? Link = null);
