// Stand-in for the product's backend API (not in the files): the chat. Answers are put together from the pages of
// the seeded resources that match the question's words and streamed as server-sent events; threads, suggestions,
// trending topics, chat settings and the per-user message allowance are kept in memory.
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Models.Topic;

namespace PeldaTia.Stubs.ApiServer.Routes;

/// <summary>
/// <c>POST chat/send[?threadId=n]</c> <c>{ message, imageUrls?, answers? }</c> answers <c>text/event-stream</c>:
/// <c>data:</c> events each carrying one <see cref="MessageDTO"/> (PascalCase, numeric enums: a Metadata event with the
/// answer's MessageId, then TextChunk events), then <c>event: complete</c> with <c>{ threadId, remainingMessages }</c>;
/// a user whose allowance is used up gets only <c>event: message-limit</c>. The page sends it from the browser, so it
/// answers CORS itself.
/// </summary>
public static class ChatRoutes
{
    private const int DefaultPageSize = 20;
    /// <summary>Default names (PascalCase) and numeric enums, as ChatSession reads each event; nulls left out.</summary>
    private static readonly JsonSerializerOptions EventJson = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    private static readonly string[] Languages = ["auto", "en", "es", "fr", "de", "pt", "it", "zh", "ja", "ar"];
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "with", "what", "which", "when", "why", "who", "how", "does", "did", "are", "was", "were",
        "can", "could", "should", "would", "about", "tell", "explain", "from", "this", "that", "there", "into", "have",
        "has", "its", "their", "them", "they", "you", "your", "our", "say", "says", "library", "please", "between", "any"
    };

    public static void MapChatRoutes(this WebApplication app)
    {
        var open = app.MapGroup(ApiStandIn.ApiBase);
        var api = app.MapGroup(ApiStandIn.ApiBase).RequireAuthorization();

        open.MapMethods("chat/send", ["OPTIONS"], (HttpResponse response) =>
        {
            AllowCrossOrigin(response);
            response.Headers.AccessControlAllowMethods = "POST";
            response.Headers.AccessControlAllowHeaders = "Authorization, Content-Type, Accept";
            return Results.NoContent();
        });

        open.MapPost("chat/send", async (HttpContext context, int? threadId, SendRequest request, StandInState state) =>
        {
            AllowCrossOrigin(context.Response);
            var chat = state.Chat;
            StandInUser? user;
            ChatThread? thread = null;
            MessageDTO? answer = null;
            int? remaining = null;
            var found = 0;
            var limited = false;
            lock (state)
            {
                user = state.FindUser(context.User);
                if (user is not null && !string.IsNullOrWhiteSpace(request.Message))
                {
                    var unlimited = state.HasUnlimitedChat(user) || user.RemainingMessages is null;
                    limited = !unlimited && user.RemainingMessages <= 0;
                    if (!limited)
                    {
                        if (!unlimited)
                        {
                            remaining = --user.RemainingMessages;
                        }
                        thread = chat.Threads.FirstOrDefault(t => t.Id == threadId && t.UserId == user.Id);
                        if (thread is null)
                        {
                            thread = new ChatThread { Id = ++chat.LastThreadId, UserId = user.Id, Title = Shorten(request.Message.Trim(), 60) };
                            chat.Threads.Add(thread);
                        }
                        var question = new MessageDTO(MessageRole.User, request.Message.Trim(), request.ImageUrls ?? []) { MessageId = ++chat.LastMessageId };
                        answer = new MessageDTO(MessageRole.Assistant, Answer(state, question.Text)) { MessageId = ++chat.LastMessageId };
                        found = Match(state, question.Text).Count;
                        // Issue 7 (ChatExtrasRoutes): workflow questions, study cards, source and drug label links.
                        answer.Text = ChatExtrasRoutes.ExtendAnswer(state, request.Answers, question.Text, answer.Text);
                        thread.Messages.AddRange([question, answer]);
                        thread.LastUpdated = DateTime.UtcNow;
                    }
                }
            }
            if (user is null)
            {
                return Results.Unauthorized();
            }
            if (string.IsNullOrWhiteSpace(request.Message))
            {
                return Results.BadRequest(new { message = "A question is required." });
            }

            context.Response.ContentType = "text/event-stream";
            context.Response.Headers.CacheControl = "no-cache";
            if (limited)
            {
                await WriteEventAsync(context, "message-limit", "{}");
                return Results.Empty;
            }
            await WriteEventAsync(context, null, JsonSerializer.Serialize(new MessageDTO { Type = MessageType.Metadata, Role = MessageRole.Assistant, MessageId = answer!.MessageId }, EventJson));
            // Issue 7 (ChatExtrasRoutes): progress phases before the text.
            foreach (var progress in ChatExtrasRoutes.ProgressEvents(request.Message, found))
            {
                await Task.Delay(150, context.RequestAborted);
                await WriteEventAsync(context, null, progress);
            }
            foreach (Match piece in Regex.Matches(answer.Text, @"(?:\S+\s*){1,3}"))
            {
                await Task.Delay(20, context.RequestAborted);
                await WriteEventAsync(context, null, JsonSerializer.Serialize(new MessageDTO { Type = MessageType.TextChunk, Role = MessageRole.Assistant, Text = piece.Value }, EventJson));
            }
            await WriteEventAsync(context, "complete", JsonSerializer.Serialize(new { threadId = thread!.Id, remainingMessages = remaining }));
            return Results.Empty;
        }).AllowAnonymous();

        api.MapGet("chat/thread-history", (int? skip, int? take, ClaimsPrincipal principal, StandInState state) =>
            WithUser(principal, state, user => Page(state.Chat.ThreadsOf(user).Select(t => t.ToHistory(null, null)), skip, take)));

        api.MapGet("chat/search-threads", (string? query, int? skip, ClaimsPrincipal principal, StandInState state) =>
            WithUser(principal, state, user =>
            {
                var term = query?.Trim() ?? string.Empty;
                var found = new List<ThreadHistoryDTO>();
                foreach (var thread in state.Chat.ThreadsOf(user).Where(_ => term.Length > 0))
                {
                    if (thread.Title.Contains(term, StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add(thread.ToHistory(thread.Title, "title"));
                    }
                    else if (thread.Messages.FirstOrDefault(m => m.Text.Contains(term, StringComparison.OrdinalIgnoreCase)) is { } message)
                    {
                        found.Add(thread.ToHistory(Snippet(message.Text, term), "message"));
                    }
                }
                return Page(found, skip, null);
            }));

        api.MapGet("chat/thread-messages", (int threadId, ClaimsPrincipal principal, StandInState state) =>
            WithUser(principal, state, user => state.Chat.ThreadsOf(user).FirstOrDefault(t => t.Id == threadId) is { } thread
                ? Results.Ok(thread.Messages)
                : Results.NotFound()));

        api.MapPost("chat/rename-thread", (RenameThreadDTO request, ClaimsPrincipal principal, StandInState state) =>
            WithUser(principal, state, user =>
            {
                if (string.IsNullOrWhiteSpace(request.NewTitle)) return Results.BadRequest(new { message = "A title is required." });
                if (state.Chat.ThreadsOf(user).FirstOrDefault(t => t.Id == request.ThreadId) is not { } thread) return Results.NotFound();
                thread.Title = request.NewTitle.Trim();
                return Results.Ok(thread.ToHistory(null, null));
            }));

        api.MapPost("chat/delete-thread/{threadId:int}", (int threadId, ClaimsPrincipal principal, StandInState state) =>
            WithUser(principal, state, user => state.Chat.Threads.RemoveAll(t => t.Id == threadId && t.UserId == user.Id) > 0
                ? Results.Ok()
                : Results.NotFound()));

        // Follow-up questions: other pages of the resources the last question was answered from.
        api.MapPost("chat/suggestions", (List<MessageDTO> messages, ClaimsPrincipal principal, StandInState state) =>
            WithUser(principal, state, _ =>
            {
                var asked = messages.Where(m => m.Role == MessageRole.User && m.Text is not null).Select(m => m.Text).ToList();
                if (asked.Count == 0) return Results.Ok(Array.Empty<string>());
                var matches = Match(state, asked[^1]);
                var used = matches.Select(m => m.Page).ToHashSet();
                var suggestions = matches.Select(m => m.Resource).Distinct()
                    .SelectMany(r => r.Current!.Pages.Where(p => !used.Contains(p) && !p.Heading.StartsWith("About", StringComparison.OrdinalIgnoreCase))
                        .Select(p => $"What does the {r.Title} say about {p.Heading.ToLowerInvariant()}?"))
                    .Where(s => !asked.Contains(s, StringComparer.OrdinalIgnoreCase))
                    .Take(3)
                    .ToArray();
                return Results.Ok(suggestions);
            }));

        // The questions asked most often by all users; while few were asked, one topic per resource fills up the list.
        api.MapGet("topic/trending", (StandInState state) =>
        {
            lock (state)
            {
                var asked = state.Chat.Threads.SelectMany(t => t.Messages).Where(m => m.Role == MessageRole.User)
                    .GroupBy(m => m.Text.Trim(), StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Max(m => m.MessageId))
                    .Select(g => g.Key);
                var topics = state.Resources.Where(r => r.Current is not null).OrderBy(r => r.Order)
                    .Select(r => r.Current!.Pages.FirstOrDefault(p => !p.Heading.StartsWith("About", StringComparison.OrdinalIgnoreCase)))
                    .Where(p => p is not null)
                    .Select(p => $"What does the library say about {p!.Heading.ToLowerInvariant()}?");
                return Results.Ok(asked.Concat(topics).Distinct(StringComparer.OrdinalIgnoreCase).Take(4)
                    .Select((q, i) => new TrendingTopicDTO { TrendingTopicId = i + 1, Question = q }).ToList());
            }
        });

        api.MapGet("chat/settings", (ClaimsPrincipal principal, StandInState state) =>
            WithUser(principal, state, user => Results.Ok(new ChatSettings(state.Chat.PreferredLanguages.GetValueOrDefault(user.Id, "auto")))));

        api.MapPost("chat/settings/update", (ChatSettings request, ClaimsPrincipal principal, StandInState state) =>
            WithUser(principal, state, user =>
            {
                var language = Languages.FirstOrDefault(l => string.Equals(l, request.PreferredLanguage, StringComparison.OrdinalIgnoreCase));
                if (language is null) return Results.BadRequest(new { message = $"Unknown language '{request.PreferredLanguage}'." });
                state.Chat.PreferredLanguages[user.Id] = language;
                return Results.Ok(new ChatSettings(language));
            }));
    }

    /// <summary>
    /// The answer: the best matching pages (at most three), each with its heading, text and source, or, when no page
    /// matches, what the library covers.
    /// </summary>
    internal static string Answer(StandInState state, string question)
    {
        var matches = Match(state, question);
        if (matches.Count == 0)
        {
            var titles = state.Resources.OrderBy(r => r.Order).Select(r => $"- *{r.Title}*");
            return $"I found nothing about \u201c{question}\u201d in the library's resources. The library covers:\n\n{string.Join("\n", titles)}";
        }
        var text = new StringBuilder("Here is what the library's resources say:\n\n");
        foreach (var match in matches)
        {
            text.Append($"### {match.Page.Heading}\n\n{string.Join("\n\n", match.Page.Paragraphs)}\n\n");
        }
        text.Append("**Sources**\n\n");
        text.AppendJoin("\n", matches.Select(m => $"- *{m.Resource.Title}*, page {m.Number}"));
        return text.ToString();
    }

    /// <summary>
    /// Pages of the current versions scored by the question's words they hold: a word in the heading counts twice,
    /// and a word found on many pages counts less than a rare one.
    /// </summary>
    private static List<(StandInResource Resource, StandInPage Page, int Number, double Score)> Match(StandInState state, string question)
    {
        var terms = Words(question).Where(w => w.Length >= 3 && !StopWords.Contains(w)).Select(Stem).Distinct().ToList();
        var pages = state.Resources.Where(r => r.Current is not null)
            .SelectMany(r => r.Current!.Pages.Select((page, i) => (Resource: r, Page: page, Number: i + 1,
                Heading: Words(page.Heading).Select(Stem).ToHashSet(),
                Body: Words(string.Join(" ", page.Paragraphs)).Select(Stem).ToHashSet())))
            .ToList();
        var scored = pages
            .Select(p => (p.Resource, p.Page, p.Number, Score: terms.Sum(t =>
                ((p.Heading.Contains(t) ? 2 : 0) + (p.Body.Contains(t) ? 1 : 0)) / (double)Math.Max(1, pages.Count(q => q.Heading.Contains(t) || q.Body.Contains(t))))))
            .Where(m => m.Score > 0)
            .OrderByDescending(m => m.Score).ThenBy(m => m.Resource.Order).ThenBy(m => m.Number)
            .Take(3)
            .ToList();
        // Pages that share only common words with the question, far below the best page, are left out.
        return scored.Where(m => m.Score >= scored[0].Score / 2).ToList();
    }

    private static IEnumerable<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+(?:-[\p{L}\p{N}]+)*").Select(m => m.Value);

    /// <summary>Plural and -ing forms meet their stem: "stages" and "stage", "snoring" and "snore".</summary>
    private static string Stem(string word)
    {
        word = word.Length > 5 && word.EndsWith("ing") ? word[..^3]
            : word.Length > 3 && word.EndsWith('s') && !word.EndsWith("ss") ? word[..^1]
            : word;
        return word.Length > 4 && word.EndsWith('e') ? word[..^1] : word;
    }

    private static IResult WithUser(ClaimsPrincipal principal, StandInState state, Func<StandInUser, IResult> answer)
    {
        lock (state)
        {
            return state.FindUser(principal) is { } user ? answer(user) : Results.Unauthorized();
        }
    }

    private static IResult Page(IEnumerable<ThreadHistoryDTO> threads, int? skip, int? take)
    {
        var all = threads.ToList();
        var from = Math.Max(0, skip ?? 0);
        var count = Math.Max(1, take ?? DefaultPageSize);
        return Results.Ok(new PaginatedThreadHistory { Items = all.Skip(from).Take(count).ToList(), HasMore = from + count < all.Count });
    }

    private static string Snippet(string text, string term)
    {
        var at = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
        var start = Math.Max(0, at - 40);
        var snippet = text.Substring(start, Math.Min(text.Length - start, term.Length + 80)).ReplaceLineEndings(" ");
        return (start > 0 ? "\u2026" : "") + snippet + (start + snippet.Length < text.Length ? "\u2026" : "");
    }

    private static string Shorten(string text, int length) => text.Length <= length ? text : text[..(length - 1)].TrimEnd() + "\u2026";

    private static void AllowCrossOrigin(HttpResponse response) => response.Headers.AccessControlAllowOrigin = "*";

    private static async Task WriteEventAsync(HttpContext context, string? eventName, string data)
    {
        var text = (eventName is null ? "" : $"event: {eventName}\n") + $"data: {data}\n\n";
        await context.Response.WriteAsync(text, context.RequestAborted);
        await context.Response.Body.FlushAsync(context.RequestAborted);
    }

    public sealed record SendRequest(string? Message, List<string>? ImageUrls, Dictionary<string, string>? Answers);

    public sealed record ChatSettings(string? PreferredLanguage);
}

/// <summary>The chat's state: every user's threads, preferred languages and the id counters.</summary>
public class ChatStore
{
    public List<ChatThread> Threads { get; } = [];
    public Dictionary<string, string> PreferredLanguages { get; } = [];
    public int LastThreadId { get; set; }
    public int LastMessageId { get; set; }

    public IEnumerable<ChatThread> ThreadsOf(StandInUser user) =>
        Threads.Where(t => t.UserId == user.Id).OrderByDescending(t => t.LastUpdated).ThenByDescending(t => t.Id);
}

public class ChatThread
{
    public int Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public DateTime LastUpdated { get; set; }
    public List<MessageDTO> Messages { get; } = [];

    public ThreadHistoryDTO ToHistory(string? snippet, string? source) =>
        new() { ThreadId = Id, Title = Title, LastUpdated = LastUpdated, MatchSnippet = snippet, MatchSource = source };
}
