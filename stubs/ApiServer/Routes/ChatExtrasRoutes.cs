// Stand-in for the product's backend API (not in the files): the chat's other jobs. Image upload (kept in memory and
// served back), transcription (speech-to-text is not rebuilt: the answer is computed from the audio received, its
// length and format), answer transforms and refinements computed from the answer's own text, drug label summaries
// from a small seeded table, and guided workflows.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Models.Drugs;
using PeldaTia.Shared.Models.Workflows;

namespace PeldaTia.Stubs.ApiServer.Routes;

public static class ChatExtrasRoutes
{
    private const long MaxImageBytes = 20 * 1024 * 1024;

    public static void MapChatExtrasRoutes(this WebApplication app)
    {
        // This stand-in's uploaded images by id (bytes, content type) and its transforms by answer and mode.
        var images = new ConcurrentDictionary<string, (byte[] Bytes, string ContentType)>();
        var transforms = new ConcurrentDictionary<(int MessageId, string Mode), string>();
        var open = app.MapGroup(ApiStandIn.ApiBase);
        var api = app.MapGroup(ApiStandIn.ApiBase).RequireAuthorization();

        api.MapPost("image/upload", async (HttpRequest request) =>
        {
            var (bytes, fileName) = await ReadFileAsync(request);
            if (bytes is null || bytes.Length == 0)
            {
                return Results.BadRequest(new ImageUploadResponse { Success = false, ErrorMessage = "No image was sent." });
            }
            if (bytes.Length > MaxImageBytes)
            {
                return Results.Json(new ImageUploadResponse { Success = false, ErrorMessage = $"File size exceeds {MaxImageBytes / (1024 * 1024)}MB limit." },
                    statusCode: StatusCodes.Status413PayloadTooLarge);
            }
            // The type is read from the bytes, not from the name or the header the client sent.
            if (SniffImage(bytes) is not { } contentType)
            {
                return Results.Json(new ImageUploadResponse { Success = false, ErrorMessage = "The file is not a JPEG, PNG, GIF or WebP image." },
                    statusCode: StatusCodes.Status415UnsupportedMediaType);
            }
            var id = Guid.NewGuid().ToString("N");
            images[id] = (bytes, contentType);
            return Results.Ok(new ImageUploadResponse
            {
                Success = true,
                FileName = fileName,
                UploadedAt = DateTime.UtcNow,
                ImageUrl = $"{request.Scheme}://{request.Host}/api/{request.RouteValues["version"]}/image/{id}"
            });
        });

        // Images are shown by <img> elements, which send no bearer token; the id is the secret.
        open.MapGet("image/{id}", (string id) =>
            images.TryGetValue(id, out var image) ? Results.File(image.Bytes, image.ContentType) : Results.NotFound());

        api.MapPost("transcription/transcribe", async (HttpRequest request) =>
        {
            var (bytes, _) = await ReadFileAsync(request);
            if (bytes is null || bytes.Length == 0)
            {
                return Results.BadRequest(new TranscriptionResponse { Success = false, ErrorMessage = "No audio was received." });
            }
            var audio = ReadAudio(bytes);
            if (audio is null)
            {
                return Results.Json(new TranscriptionResponse { Success = false, ErrorMessage = "Unsupported audio format." },
                    statusCode: StatusCodes.Status415UnsupportedMediaType);
            }
            if (audio.Value.Seconds is < 0.3)
            {
                return Results.UnprocessableEntity(new TranscriptionResponse { Success = false, ErrorMessage = "The recording is too short to transcribe.", Duration = audio.Value.Seconds });
            }
            var length = audio.Value.Seconds is double s ? s.ToString("0.0", CultureInfo.InvariantCulture) + " s of " : "";
            return Results.Ok(new TranscriptionResponse
            {
                Success = true,
                Language = "en",
                Duration = audio.Value.Seconds,
                Text = $"Voice question ({length}{audio.Value.Format} audio, {Math.Max(1, bytes.Length / 1024)} KB)"
            });
        });

        api.MapPost("chat/transform/{messageId:int}", (int messageId, TransformRequest request, ClaimsPrincipal principal, StandInState state) =>
        {
            lock (state)
            {
                if (state.FindUser(principal) is not { } user) return Results.Unauthorized();
                if (AnswerOf(state, user, messageId) is not { } answer) return Results.NotFound();
                if (Transform(request.Mode, answer.Text) is not { } text) return Results.BadRequest(new { message = $"Unknown mode '{request.Mode}'." });
                var cached = !transforms.TryAdd((messageId, request.Mode), text);
                return Results.Ok(new TransformResponse { Mode = request.Mode, Text = transforms[(messageId, request.Mode)], Cached = cached });
            }
        });

        // The refinements an answer offers, computed from its text; choosing one streams the refined answer into
        // the answer's thread, as chat/send streams an answer (the page sends it from the browser: CORS).
        api.MapGet("chat/refine", (int messageId, ClaimsPrincipal principal, StandInState state) =>
        {
            lock (state)
            {
                if (state.FindUser(principal) is not { } user) return Results.Unauthorized();
                return AnswerOf(state, user, messageId) is { } answer
                    ? Results.Ok(RefinementActions.Where(a => Refine(a.Type, answer.Text) is not null).ToList())
                    : Results.NotFound();
            }
        });

        open.MapMethods("chat/refine", ["OPTIONS"], (HttpResponse response) =>
        {
            response.Headers.AccessControlAllowOrigin = "*";
            response.Headers.AccessControlAllowMethods = "POST";
            response.Headers.AccessControlAllowHeaders = "Authorization, Content-Type, Accept";
            return Results.NoContent();
        });

        open.MapPost("chat/refine", async (HttpContext context, RefinementActionRequest request, StandInState state) =>
        {
            context.Response.Headers.AccessControlAllowOrigin = "*";
            ChatThread? thread;
            MessageDTO? refined = null;
            int? remaining;
            lock (state)
            {
                if (state.FindUser(context.User) is not { } user) return Results.Unauthorized();
                thread = state.Chat.ThreadsOf(user).FirstOrDefault(t => t.Messages.Any(m => m.MessageId == request.MessageId && m.Role == MessageRole.Assistant));
                var action = RefinementActions.FirstOrDefault(a => a.Type == request.ActionType);
                if (thread is null || action is null || Refine(action.Type, thread.Messages.First(m => m.MessageId == request.MessageId).Text) is not { } text)
                {
                    return Results.NotFound();
                }
                var question = new MessageDTO(MessageRole.User, action.Label) { MessageId = ++state.Chat.LastMessageId };
                refined = new MessageDTO(MessageRole.Assistant, text) { MessageId = ++state.Chat.LastMessageId };
                thread.Messages.AddRange([question, refined]);
                thread.LastUpdated = DateTime.UtcNow;
                remaining = state.HasUnlimitedChat(user) ? null : user.RemainingMessages;
            }
            context.Response.ContentType = "text/event-stream";
            await WriteEventAsync(context, null, JsonSerializer.Serialize(new MessageDTO { Type = MessageType.Metadata, Role = MessageRole.Assistant, MessageId = refined.MessageId }, EventJson));
            foreach (Match piece in Regex.Matches(refined.Text, @"\S+\s*"))
            {
                await WriteEventAsync(context, null, JsonSerializer.Serialize(new MessageDTO { Type = MessageType.TextChunk, Role = MessageRole.Assistant, Text = piece.Value }, EventJson));
            }
            await WriteEventAsync(context, "complete", JsonSerializer.Serialize(new { threadId = thread.Id, remainingMessages = remaining }));
            return Results.Empty;
        }).AllowAnonymous();

        api.MapGet("drug/summary/{name}", (string name) => Results.Ok(FindDrug(name) ?? new DrugSummary { Matched = false, GenericName = name }));

        api.MapGet("workflows", () => Results.Ok(Workflows.Select(w =>
            new WorkflowSummaryDTO(w.Key, w.Title, w.Objective, [w.Example], 1)).ToList()));
    }

    private static async Task<(byte[]? Bytes, string FileName)> ReadFileAsync(HttpRequest request)
    {
        if (!request.HasFormContentType)
        {
            return (null, "");
        }
        var form = await request.ReadFormAsync();
        if (form.Files["file"] is not { } file)
        {
            return (null, "");
        }
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return (buffer.ToArray(), file.FileName);
    }

    private static string? SniffImage(byte[] b) => b switch
    {
        [0xFF, 0xD8, 0xFF, ..] => "image/jpeg",
        [0x89, (byte)'P', (byte)'N', (byte)'G', ..] => "image/png",
        [(byte)'G', (byte)'I', (byte)'F', (byte)'8', ..] => "image/gif",
        [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..] => "image/webp",
        _ => null
    };

    /// <summary>
    /// Reads the format (from the bytes) and, for WAV and WebM, the length of a recording; null when the bytes are
    /// no audio this stand-in knows.
    /// </summary>
    private static (string Format, double? Seconds)? ReadAudio(byte[] b)
    {
        if (b is [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'A', (byte)'V', (byte)'E', ..])
        {
            return ("WAV", WavSeconds(b));
        }
        if (b is [0x1A, 0x45, 0xDF, 0xA3, ..])
        {
            return ("WebM", WebmSeconds(b));
        }
        return b switch
        {
            [(byte)'O', (byte)'g', (byte)'g', (byte)'S', ..] => ("Ogg", null),
            [_, _, _, _, (byte)'f', (byte)'t', (byte)'y', (byte)'p', ..] => ("MP4", null),
            [(byte)'I', (byte)'D', (byte)'3', ..] or [0xFF, >= 0xE0, ..] => ("MP3", null),
            _ => null
        };
    }

    private static double? WavSeconds(byte[] b)
    {
        int byteRate = 0;
        for (var i = 12; i + 8 <= b.Length;)
        {
            var id = Encoding.ASCII.GetString(b, i, 4);
            var size = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(i + 4));
            if (id == "fmt " && i + 20 <= b.Length)
            {
                byteRate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(i + 16));
            }
            else if (id == "data" && byteRate > 0)
            {
                return Math.Min(size, b.Length - i - 8) / (double)byteRate;
            }
            i += 8 + size + (size & 1);
        }
        return null;
    }

    /// <summary>
    /// Walks the EBML elements of a WebM file (MediaRecorder writes clusters of unknown size and no duration) and
    /// takes the time of its last block, or the Duration element when one is written.
    /// </summary>
    private static double? WebmSeconds(byte[] b)
    {
        long scale = 1_000_000, cluster = 0, last = 0;
        double? duration = null;
        var i = 0;
        while (i < b.Length)
        {
            if (!ReadVint(b, ref i, true, out var id) || !ReadVint(b, ref i, false, out var size))
            {
                break;
            }
            var unknown = size < 0;
            switch (id)
            {
                case 0x18538067 or 0x1F43B675 or 0x1549A966 or 0xA0:
                    continue; // Segment, Cluster, Info, BlockGroup: read their children in place.
                case 0x2AD7B1 when !unknown:
                    scale = (long)ReadUInt(b, i, (int)size);
                    break;
                case 0x4489 when size is 4 or 8 && i + size <= b.Length:
                    duration = size == 4 ? BinaryPrimitives.ReadSingleBigEndian(b.AsSpan(i)) : BinaryPrimitives.ReadDoubleBigEndian(b.AsSpan(i));
                    break;
                case 0xE7 when !unknown:
                    cluster = (long)ReadUInt(b, i, (int)size);
                    break;
                case 0xA3 or 0xA1 when !unknown:
                    var j = i;
                    if (ReadVint(b, ref j, false, out _) && j + 2 <= b.Length)
                    {
                        last = Math.Max(last, cluster + BinaryPrimitives.ReadInt16BigEndian(b.AsSpan(j)));
                    }
                    break;
            }
            if (unknown)
            {
                break;
            }
            i += (int)size;
        }
        var ticks = duration ?? last;
        return ticks > 0 ? ticks * scale / 1e9 : null;
    }

    private static bool ReadVint(byte[] b, ref int i, bool keepMarker, out long value)
    {
        value = 0;
        if (i >= b.Length || b[i] == 0)
        {
            return false;
        }
        var length = BitOperations.LeadingZeroCount((uint)b[i]) - 23;
        if (i + length > b.Length)
        {
            return false;
        }
        var allOnes = true;
        for (var k = 0; k < length; k++)
        {
            var part = k == 0 && !keepMarker ? b[i] & (0xFF >> length) : b[i + k];
            allOnes &= part == (k == 0 ? 0xFF >> length : 0xFF);
            value = (value << 8) | (long)part;
        }
        i += length;
        if (!keepMarker && allOnes)
        {
            value = -1;
        }
        return true;
    }

    private static ulong ReadUInt(byte[] b, int i, int size)
    {
        ulong value = 0;
        for (var k = 0; k < size && i + k < b.Length; k++)
        {
            value = (value << 8) | b[i + k];
        }
        return value;
    }

    /// <summary>The seeded label table (a few sleep-medicine drugs), found by generic or brand name.</summary>
    private static DrugSummary? FindDrug(string name)
    {
        var key = name.Trim();
        return Drugs.FirstOrDefault(d => string.Equals(d.GenericName, key, StringComparison.OrdinalIgnoreCase)
            || d.BrandNames!.Contains(key, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>The seeded drugs whose generic or brand name the text mentions as a word.</summary>
    private static IEnumerable<DrugSummary> DrugsMentioned(string? text) => Drugs.Where(d =>
        new[] { d.GenericName! }.Concat(d.BrandNames!).Any(n => Regex.IsMatch(text ?? "", $@"\b{Regex.Escape(n)}\b", RegexOptions.IgnoreCase)));

    private static readonly DrugSummary[] Drugs =
    [
        new()
        {
            Matched = true, GenericName = "zolpidem", DisplayName = "Zolpidem tartrate", BrandNames = ["Ambien", "Edluar"], DeaSchedule = "CIV",
            PharmClass = ["gamma-Aminobutyric Acid-ergic Agonist [EPC]"], ProductType = "HUMAN PRESCRIPTION DRUG", Routes = ["ORAL", "SUBLINGUAL"],
            BoxedWarning = "Complex sleep behaviors including sleep-walking, sleep-driving, and engaging in other activities while not fully awake may occur.",
            Indications = "Short-term treatment of insomnia characterized by difficulties with sleep initiation.",
            Contraindications = "Known hypersensitivity to zolpidem; patients who have experienced complex sleep behaviors after taking it.",
            Warnings = "CNS-depressant effects and next-day impairment; need to evaluate for comorbid diagnoses.",
            DosageAndAdministration = "Lowest effective dose, taken once per night immediately before bedtime with at least 7-8 hours remaining before planned awakening.",
            DrugInteractions = "CNS depressants: additive effects. CYP3A4 inhibitors may increase exposure.",
            Pregnancy = "Neonates born to mothers using zolpidem late in pregnancy may show respiratory depression and sedation.",
            AdverseReactions = "Drowsiness, dizziness, diarrhea, drugged feelings.", EffectiveTime = "20220215", Source = "stand-in label table"
        },
        new()
        {
            Matched = true, GenericName = "modafinil", DisplayName = "Modafinil", BrandNames = ["Provigil"], DeaSchedule = "CIV",
            PharmClass = ["Central Nervous System Stimulant [EPC]"], ProductType = "HUMAN PRESCRIPTION DRUG", Routes = ["ORAL"],
            Indications = "To improve wakefulness in adults with excessive sleepiness associated with narcolepsy, obstructive sleep apnea, or shift work disorder.",
            Contraindications = "Known hypersensitivity to modafinil or armodafinil.",
            Warnings = "Serious rash, including Stevens-Johnson syndrome; persistent sleepiness; psychiatric symptoms.",
            DosageAndAdministration = "200 mg once a day, in the morning (narcolepsy, OSA) or about one hour before the start of the work shift.",
            DrugInteractions = "Reduces the effectiveness of steroidal contraceptives during and for one month after treatment.",
            AdverseReactions = "Headache, nausea, nervousness, rhinitis, anxiety, insomnia.", EffectiveTime = "20220301", Source = "stand-in label table"
        },
        new()
        {
            Matched = true, GenericName = "suvorexant", DisplayName = "Suvorexant", BrandNames = ["Belsomra"], DeaSchedule = "CIV",
            PharmClass = ["Orexin Receptor Antagonist [EPC]"], ProductType = "HUMAN PRESCRIPTION DRUG", Routes = ["ORAL"],
            Indications = "Treatment of insomnia characterized by difficulties with sleep onset and/or sleep maintenance.",
            Contraindications = "Narcolepsy.",
            Warnings = "CNS-depressant effects and daytime impairment; sleep paralysis, hypnagogic hallucinations, cataplexy-like symptoms.",
            DosageAndAdministration = "10 mg once per night within 30 minutes of going to bed, with at least 7 hours remaining before planned awakening.",
            AdverseReactions = "Somnolence.", EffectiveTime = "20230105", Source = "stand-in label table"
        },
        new()
        {
            Matched = true, GenericName = "sodium oxybate", DisplayName = "Sodium oxybate", BrandNames = ["Xyrem"], DeaSchedule = "CIII",
            PharmClass = ["Central Nervous System Depressant [EPC]"], ProductType = "HUMAN PRESCRIPTION DRUG", Routes = ["ORAL"],
            BoxedWarning = "Central nervous system depression and abuse and misuse; available only through a restricted program.",
            Indications = "Cataplexy or excessive daytime sleepiness in patients 7 years of age and older with narcolepsy.",
            Contraindications = "Use with sedative hypnotics or alcohol; succinic semialdehyde dehydrogenase deficiency.",
            DosageAndAdministration = "Taken in two divided doses at bedtime and 2.5 to 4 hours later.",
            AdverseReactions = "Nausea, dizziness, vomiting, somnolence, enuresis.", EffectiveTime = "20230410", Source = "stand-in label table"
        }
    ];

    /// <summary>A guided workflow: its questions (key, question, options as value/label) and the guidance items,
    /// each applying when all its answers hold.</summary>
    private sealed record Workflow(string Key, string Title, string Objective, string Example,
        (string Key, string Question, (string Value, string Label)[] Options)[] Questions,
        (string Title, string[] When)[] Guidance);

    private static readonly Workflow[] Workflows =
    [
        new("adult-insomnia-behavioral", "Adult chronic insomnia: behavioral treatment",
            "Discuss behavioral treatment options for an adult with established chronic insomnia disorder.",
            "My adult patient has diagnosed chronic insomnia despite sleep hygiene advice.",
            [
                ("age_group", "Is the patient an adult?", [("adult", "Adult (18+)"), ("pediatric", "Under 18")]),
                ("chronic_insomnia", "Has chronic insomnia disorder been established after clinical evaluation?", [("yes", "Yes"), ("no", "No")]),
                ("restriction_cautions", "Have sleep-restriction safety concerns been assessed?", [("present", "Concerns present"), ("absent", "Assessed: none")])
            ],
            [
                ("Offer multicomponent CBT-I", ["age_group=adult", "chronic_insomnia=yes"]),
                ("Consider clinician-guided sleep restriction", ["age_group=adult", "chronic_insomnia=yes", "restriction_cautions=absent"]),
                ("Adapt sleep restriction to the safety concerns before use", ["age_group=adult", "chronic_insomnia=yes", "restriction_cautions=present"]),
                ("Use more than sleep hygiene alone", ["age_group=adult", "chronic_insomnia=yes"])
            ]),
        new("adult-osa-diagnostic-testing", "Adult suspected OSA: diagnostic testing",
            "Match an adult suspected-OSA case to PSG or HSAT diagnostic guidance.",
            "My adult patient has suspected OSA and a negative home sleep test.",
            [
                ("age_group", "Is the patient an adult?", [("adult", "Adult (18+)"), ("pediatric", "Under 18")]),
                ("test_stage", "What diagnostic testing has been completed?", [("none", "None"), ("hsat_negative", "HSAT negative"), ("psg_negative", "Initial PSG negative")]),
                ("psg_indication", "Is a condition favoring PSG over HSAT present?", [("present", "Yes"), ("absent", "Assessed: none")])
            ],
            [
                ("Discuss PSG or technically adequate HSAT", ["age_group=adult", "test_stage=none", "psg_indication=absent"]),
                ("Use PSG when relevant comorbidity favors laboratory testing", ["age_group=adult", "psg_indication=present"]),
                ("Perform PSG after a nondiagnostic HSAT", ["age_group=adult", "test_stage=hsat_negative"]),
                ("Consider a second PSG if suspicion persists", ["age_group=adult", "test_stage=psg_negative"])
            ])
    ];

    /// <summary>
    /// The answer to a chat message whose answers name a workflow: its questions as a <c>guidance-workflow</c>
    /// block (which the chat page turns into a form; the answers given so far ride along) until every question is answered, then the guidance items
    /// the answers match. Null when the answers name no known workflow.
    /// </summary>
    private static string? WorkflowReply(IReadOnlyDictionary<string, string>? answers)
    {
        if (answers is null || !answers.TryGetValue("workflow", out var key) || Workflows.FirstOrDefault(w => w.Key == key) is not { } workflow)
        {
            return null;
        }
        var open = workflow.Questions.Where(q => !answers.ContainsKey(q.Key)).ToList();
        if (open.Count > 0)
        {
            var block = JsonSerializer.Serialize(new
            {
                workflow = workflow.Key,
                answers,
                questions = open.Select(q => new { key = q.Key, question = q.Question, options = q.Options.Select(o => new { value = o.Value, label = o.Label }) })
            });
            return $"**{workflow.Title}**\n\n{workflow.Objective} Answer these questions:\n\n```guidance-workflow\n{block}\n```\n";
        }
        var matched = workflow.Guidance.Where(g => g.When.All(c => c.Split('=') is [var k, var v] && answers.GetValueOrDefault(k) == v)).ToList();
        var facts = workflow.Questions.Select(q => $"- {q.Question} **{q.Options.FirstOrDefault(o => o.Value == answers[q.Key]).Label ?? answers[q.Key]}**");
        return $"**{workflow.Title}**\n\nCase facts:\n{string.Join("\n", facts)}\n\n"
            + (matched.Count > 0
                ? "Guidance that applies:\n" + string.Join("\n", matched.Select(g => $"- {g.Title}"))
                : "None of this workflow's guidance matches these answers; review the case with the full guideline.");
    }

    /// <summary>
    /// What chat/send answers beyond the library's text: a workflow's questions or guidance when the answers name a
    /// workflow; study cards made from the answer when the question asks for them; else the answer with its sources
    /// linked to their pages (<c>#citation:{resource}:{page}:{version} "heading"</c>) and links to the label
    /// summaries of the drugs the question or answer names.
    /// </summary>
    public static string ExtendAnswer(StandInState state, IReadOnlyDictionary<string, string>? answers, string question, string answer)
    {
        if (WorkflowReply(answers) is { } reply)
        {
            return reply;
        }
        if (Regex.IsMatch(question, @"\b(flash ?cards?|study cards?|quiz)\b", RegexOptions.IgnoreCase) && StudyCards(answer) is { Length: > 0 } deck)
        {
            return deck;
        }
        answer = Regex.Replace(answer, @"^- \*(?<title>[^*\n]+)\*, page (?<page>\d+)$", m =>
            state.Resources.FirstOrDefault(r => r.Title == m.Groups["title"].Value) is { Current: { } version } resource
                && int.Parse(m.Groups["page"].Value) is var page && page <= version.Pages.Count
                ? $"- [*{resource.Title}*, page {page}](#citation:{resource.ResourceId}:{page}:{version.ResourceVersionId} \"{version.Pages[page - 1].Heading}\")"
                : m.Value, RegexOptions.Multiline);
        var drugs = DrugsMentioned(question + "\n" + answer).Select(d => $"[{d.DisplayName}](#drug-summary:{Uri.EscapeDataString(d.GenericName!)})").ToList();
        return drugs.Count == 0 ? answer : $"{answer}\n\n**FDA label summaries:** {string.Join(" · ", drugs)}";
    }

    /// <summary>The progress events sent before an answer's text (MessageDTO metadata, as ChatSession reads them).</summary>
    public static IEnumerable<string> ProgressEvents(string question, int pagesFound)
    {
        var phases = new List<(string Phase, object? Payload)> { ("processing", null), ("searching", new { query = question }),
            ("retrieved", new { count = pagesFound }) };
        foreach (var drug in DrugsMentioned(question))
        {
            phases.Add(("drug-lookup", new { name = drug.GenericName }));
            phases.Add(("drug-matched", new { brand = drug.BrandNames![0], generic = drug.GenericName }));
        }
        phases.AddRange([("assembling", null), ("generating", null)]);
        return phases.Select(p => JsonSerializer.Serialize(new MessageDTO
        {
            Type = MessageType.Metadata,
            Role = MessageRole.Assistant,
            Text = JsonSerializer.Serialize(new { type = "progress", phase = p.Phase, payload = p.Payload })
        }, EventJson));
    }

    private static readonly JsonSerializerOptions EventJson = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    private static MessageDTO? AnswerOf(StandInState state, StandInUser user, int messageId) =>
        state.Chat.ThreadsOf(user).SelectMany(t => t.Messages).FirstOrDefault(m => m.MessageId == messageId && m.Role == MessageRole.Assistant);

    private static async Task WriteEventAsync(HttpContext context, string? eventName, string data)
    {
        await context.Response.WriteAsync((eventName is null ? "" : $"event: {eventName}\n") + $"data: {data}\n\n", context.RequestAborted);
        await context.Response.Body.FlushAsync(context.RequestAborted);
    }

    /// <summary>An answer's sections: each heading (or none) with the sentences of its paragraphs, markdown
    /// removed; introductions ending in a colon and bold-led blocks (sources, label links) are left out.</summary>
    private static List<(string Heading, List<string> Sentences)> Sections(string text)
    {
        var sections = new List<(string Heading, List<string> Sentences)> { ("", []) };
        foreach (var block in Regex.Split(text.Replace("\r", ""), @"\n\s*\n").Select(b => b.Trim()))
        {
            if (block.StartsWith("**") || block.StartsWith(":::") || block.StartsWith("```") || block.StartsWith("- *") || block.StartsWith("- [*")) continue;
            if (block.StartsWith('#')) { sections.Add((Plain(block.TrimStart('#')), [])); continue; }
            sections[^1].Sentences.AddRange(Regex.Split(Plain(block), @"(?<=[.!?])\s+").Where(x => x.Length > 3 && !x.EndsWith(':')));
        }
        return sections.Where(x => x.Sentences.Count > 0).ToList();
    }

    private static string Plain(string markdown) =>
        Regex.Replace(Regex.Replace(markdown, @"\[([^\]]*)\]\([^)]*\)", "$1"), @"[*_`>#]|^\s*[-+]\s+", "", RegexOptions.Multiline).ReplaceLineEndings(" ").Trim();

    /// <summary>A study deck in the format StudyCardParser reads: one fill-in-the-blank card per sentence of four
    /// words or more (its longest word blanked), at most six.</summary>
    private static string StudyCards(string text)
    {
        var cards = Sections(text).SelectMany(x => x.Sentences).Where(x => x.Split(' ').Length >= 4).Select(sentence =>
        {
            var term = Regex.Matches(sentence, @"\p{L}[\p{L}-]{4,}").Select(m => m.Value).OrderByDescending(w => w.Length).FirstOrDefault();
            return term is null ? null : $"Q: Fill in the blank: {Regex.Replace(sentence, $@"\b{Regex.Escape(term)}\b", "_____")}\nA: {term}";
        }).OfType<string>().Take(6).ToList();
        return cards.Count == 0 ? "" : $":::study\n{string.Join("\n\n", cards)}\n:::";
    }

    private static string? Transform(string? mode, string text)
    {
        var sections = Sections(text);
        return mode switch
        {
            "key_takeaways" => "**Key takeaways**\n\n" + string.Join("\n", sections.Select(x => $"- {x.Sentences[0]}").Take(5)),
            "study" => StudyCards(text) is { Length: > 0 } deck ? deck : null,
            "patient_handout" => "# Patient handout\n\n## What this is about\n\n" + (sections.FirstOrDefault().Sentences?.FirstOrDefault() ?? "")
                + "\n\n## What to know\n\n" + string.Join("\n", sections.SelectMany(x => x.Sentences.Take(2)).Skip(1).Take(6).Select(x => $"- {x}"))
                + "\n\n## Questions to ask your care team\n\n" + string.Join("\n", sections.Where(x => x.Heading != "").Select(x => $"- What does {x.Heading.ToLowerInvariant()} mean for me?").DefaultIfEmpty("- What does this mean for me?"))
                + "\n\n*Written from your clinician's answer; ask your care team about your own situation.*",
            _ => null
        };
    }

    private static readonly RefinementAction[] RefinementActions =
    [
        new() { Type = "compare", Label = "Compare in a table" },
        new() { Type = "flowchart", Label = "Show as steps" },
        new() { Type = "keyTakeaways", Label = "Key takeaways" }
    ];

    /// <summary>The refined answer, or null when the answer gives the refinement too little to work on.</summary>
    private static string? Refine(string type, string text)
    {
        var sections = Sections(text);
        var headed = sections.Where(x => x.Heading != "").ToList();
        return type switch
        {
            "compare" when headed.Count >= 2 => "| Topic | Key point |\n|---|---|\n" + string.Join("\n", headed.Select(x => $"| {x.Heading} | {x.Sentences[0].Replace("|", "/")} |")),
            "flowchart" when headed.Count >= 2 => string.Join("\n", headed.Select((x, i) => $"{i + 1}. **{x.Heading}**: {x.Sentences[0]}")),
            "keyTakeaways" when sections.Sum(x => x.Sentences.Count) >= 3 => Transform("key_takeaways", text),
            _ => null
        };
    }
}
