/*
 * Carries a chat message's required text and any image URLs, which start as an empty list.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace PeldaTia.Shared.Models.Chat;

public class ChatRequest
{
    [Required]
    public string Text { get; set; } = null!;

    public List<string> ImageUrls { get; set; } = new();
}
