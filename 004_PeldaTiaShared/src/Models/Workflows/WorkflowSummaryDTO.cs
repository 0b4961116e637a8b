/*
 * Immutable positional record summarizing one workflow, with example strings and a revision
 * number.
 */
using System.ComponentModel.DataAnnotations;

namespace PeldaTia.Shared.Models.Workflows;

/// <summary>
/// Record equality compares Examples by list reference, not by the strings it holds.
/// </summary>
public sealed record WorkflowSummaryDTO(
    string Key,
    string Title,
    string Objective,
    List<string> Examples,
    int Revision);
