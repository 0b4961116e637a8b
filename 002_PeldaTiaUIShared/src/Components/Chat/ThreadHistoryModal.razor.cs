using PeldaTia.Shared.Models.Chat;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace PeldaTia.UI.Shared.Components.Chat;

/// <summary>
/// The user's past conversations: open, rename, delete, search, and page through them. The parent
/// loads the history and does each action; a search runs through <see cref="OnSearch"/> and its
/// results replace the list until the search box is emptied.
/// </summary>
public partial class ThreadHistoryModal : ComponentBase
{
    [Parameter] public List<ThreadHistoryDTO> History { get; set; } = [];

    [Parameter] public bool IsLoading { get; set; }

    [Parameter] public bool HasMoreHistory { get; set; }

    [Parameter] public EventCallback OnLoadMoreHistory { get; set; }

    [Parameter] public EventCallback<ThreadHistoryDTO> OnThreadSelected { get; set; }

    [Parameter] public EventCallback<(int, string)> OnRename { get; set; }

    [Parameter] public EventCallback<ThreadHistoryDTO> OnDelete { get; set; }

    [Parameter] public Func<string, int, Task<PaginatedThreadHistory>>? OnSearch { get; set; }

    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    private bool isOpen;
    private string query = string.Empty;
    private PaginatedThreadHistory? searchResults;
    private bool isSearching;
    private ThreadHistoryDTO? renaming;
    private string newTitle = string.Empty;

    private List<ThreadHistoryDTO> Threads => searchResults?.Items ?? History ?? [];

    public Task ShowAsync()
    {
        isOpen = true;
        return InvokeAsync(StateHasChanged);
    }

    private void Close() => isOpen = false;

    private async Task SelectAsync(ThreadHistoryDTO thread)
    {
        isOpen = false;
        await OnThreadSelected.InvokeAsync(thread);
    }

    private void StartRename(ThreadHistoryDTO thread)
    {
        renaming = thread;
        newTitle = thread.Title;
    }

    private async Task SaveRenameAsync(ThreadHistoryDTO thread)
    {
        renaming = null;
        await OnRename.InvokeAsync((thread.ThreadId, newTitle));
    }

    private async Task DeleteAsync(ThreadHistoryDTO thread)
    {
        // Search results are not reloaded by the parent, so the deleted thread leaves them here.
        searchResults?.Items.Remove(thread);
        await OnDelete.InvokeAsync(thread);
    }

    private async Task SearchAsync()
    {
        // An empty box goes back to the plain history list.
        if (string.IsNullOrWhiteSpace(query) || OnSearch is null)
        {
            searchResults = null;
            return;
        }

        isSearching = true;
        try
        {
            searchResults = await OnSearch(query.Trim(), 0);
            searchResults.Items ??= [];
        }
        finally
        {
            isSearching = false;
        }
    }

    private async Task LoadMoreAsync()
    {
        if (searchResults is null)
        {
            await OnLoadMoreHistory.InvokeAsync();
            return;
        }

        var page = await OnSearch!(query.Trim(), searchResults.Items.Count);
        searchResults.Items.AddRange(page.Items ?? []);
        searchResults.HasMore = page.HasMore;
    }
}
