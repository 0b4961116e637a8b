/*
 * Renders the Resources list and the ResourceViewer with bUnit over one scope of the app's
 * services, signing in users the server already knows, after a testing grant where one is given.
 * Navigation is read from bUnit's navigation history, and JS calls from loose-mode invocation
 * records, including the PDF cache's console.log lines. The launcher and secure storage are
 * swapped for a single test through the Essentials SetDefault hook and restored on dispose. The
 * PdfCacheService tests build the service directly and remove the entries they create.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using PeldaTia.Desktop.Components.Pages;
using PeldaTia.Desktop.Services;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Components;
using PeldaTia.UI.Shared.Components.Chat;

namespace PeldaTia.Desktop.Tests;

/// <summary>
/// The resource library and the document viewer over the API stand-in: list, open, cache, external links and their rules.
/// </summary>
public sealed class ResourcesTests : IClassFixture<DesktopAppFixture>, IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Accounts the server already holds; SignInAsync looks passwords up by name, so any other name
    /// throws.
    /// </summary>
    private static readonly Dictionary<string, string> Passwords = new() { ["alice"] = "alice-pass-1", ["bob"] = "bob-pass-2", ["jdoe"] = "jdoe-pass-3" };
    private readonly DesktopAppFixture _fixture;
    /// <summary>
    /// A new context for each test; Dispose releases it before the scope.
    /// </summary>
    private readonly BunitContext _ctx = new();
    private readonly IServiceScope _scope;

    public ResourcesTests(DesktopAppFixture fixture)
    {
        _fixture = fixture;
        _scope = fixture.App.Services.CreateScope();
        // Loose mode lets renderPdf, console.log and the rest return defaults while recording them
        // for the assertions.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // The chat on the viewer is the chat's own job; here it is left out.
        _ctx.ComponentFactories.AddStub<ChatBubble>();
        // Services not registered in the bUnit container come from this scope.
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
    }

    /// <summary>
    /// Reads the scope directly, so services added to the bUnit container, such as the timeout
    /// test's HttpClient, do not apply here.
    /// </summary>
    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Null when nothing navigated, as expected for bob and for the external link.
    /// </summary>
    private string? LastNavigation => _ctx.Services.GetRequiredService<BunitNavigationManager>().History.FirstOrDefault()?.Uri;

    /// <summary>Grants through the stand-in's testing route, as a person trying the program would, then signs in.</summary>
    private async Task SignInAsync(string username, string? grant = null)
    {
        if (grant is not null)
        {
            using var http = new HttpClient { BaseAddress = _fixture.Api.BaseAddress };
            (await http.PostAsJsonAsync("api/v6.0/testing/grant", new { username, grant })).EnsureSuccessStatusCode();
        }
        // Passwords[username] throws for any name not listed.
        Assert.True((await Get<AuthService>().LoginAsync(username, Passwords[username])).Success);
    }

    private IRenderedComponent<Resources> RenderList()
    {
        var page = _ctx.Render<Resources>();
        // Waits until the four resources the server lists have rendered.
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll(".resource-card").Count), Wait);
        return page;
    }

    /// <summary>
    /// Single throws unless exactly one card contains the title; the click runs on the renderer's
    /// dispatcher.
    /// </summary>
    private static Task Click(IRenderedComponent<Resources> page, string title) =>
        page.InvokeAsync(() => page.FindAll(".resource-card").Single(c => c.TextContent.Contains(title)).Click());

    /// <summary>
    /// Origin "resources" is the origin the list puts in the viewer's address.
    /// </summary>
    private IRenderedComponent<ResourceViewer> Open(int id, int? page = null, string? search = null) =>
        _ctx.Render<ResourceViewer>(p => p.Add(v => v.Id, id).Add(v => v.Page, page).Add(v => v.Search, search).Add(v => v.Origin, "resources"));

    /// <summary>
    /// The first argument of each console.log call, e.g. the cache's HIT and MISS lines.
    /// </summary>
    private IEnumerable<string> ConsoleLines =>
        _ctx.JSInterop.Invocations.Where(i => i.Identifier == "console.log").Select(i => (string)i.Arguments[0]!);

    [Fact]
    public async Task TheListShowsEveryResourceWithItsCover()
    {
        await SignInAsync("bob");

        var page = RenderList();

        Assert.Contains("Obstructive Sleep Apnea Pocket Reference", page.Markup);
        // The cover comes straight from the API's cover route for resource 101.
        Assert.Contains($"{_fixture.Api.BaseAddress}api/v6.0/content/cover/101", page.Find("img").GetAttribute("src"));
    }

    [Theory]
    [InlineData("bob", null, null)]
    [InlineData("jdoe", "event-resource-access", "/viewresource?id=102&origin=resources")]
    public async Task AClickOpensTheViewerOnlyWithAccess(string username, string? grant, string? expected)
    {
        await SignInAsync(username, grant);
        var page = RenderList();

        await Click(page, "Insomnia Assessment Guide");

        page.WaitForAssertion(() => Assert.Equal(expected, LastNavigation), Wait);
    }

    [Fact]
    public async Task AnExternalResourceOpensItsUrlOutsideTheApp()
    {
        var launcher = new RecordingLauncher();
        await SignInAsync("alice", "subscription");
        var page = RenderList();

        // The click runs inside the using, so the recording launcher handles it before the default
        // is restored.
        using (Swap(typeof(Launcher), launcher, Launcher.Default))
        {
            await Click(page, "Sleep Duration Recommendations");
            page.WaitForAssertion(() => Assert.Single(launcher.Opened), Wait);
        }

        // The URL is the API's library route for resource 104, and no in-app navigation happened.
        Assert.Equal($"{_fixture.Api.BaseAddress}api/v6.0/content/library/104", launcher.Opened[0].AbsoluteUri);
        Assert.Null(LastNavigation);
    }

    [Fact]
    public async Task TheViewerRendersTheDocumentAtTheAskedPageAndSearch()
    {
        await SignInAsync("alice", "subscription");

        // The search has quotes and a trailing ellipsis. The expected query drops both, encodes
        // the space as %20 and adds phrase=true.
        var viewer = Open(101, 3, "\"blue light…\"");

        viewer.WaitForAssertion(() => _ctx.JSInterop.VerifyInvoke("renderPdf"), Wait);
        var render = _ctx.JSInterop.VerifyInvoke("renderPdf");
        // Latin1 maps each byte to one character, so the PDF header and its text can be searched
        // as a string.
        var pdf = Encoding.Latin1.GetString((byte[])render.Arguments[0]!);
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("(Second edition.", pdf);
        Assert.Equal("page=3&search=blue%20light&phrase=true", render.Arguments[1]);
    }

    [Fact]
    public async Task ASecondOpenComesFromTheCache()
    {
        await SignInAsync("alice", "subscription");
        var cache = Get<IPdfCacheService>();
        // Removed first, so the first open is a miss whatever earlier tests stored.
        await cache.RemoveCachedPdfAsync(1031);

        Open(103).WaitForAssertion(() => _ctx.JSInterop.VerifyInvoke("renderPdf"), Wait);
        // Caching completes after the render; waiting keeps the second open from racing ahead to a
        // miss.
        await WaitUntil(() => cache.IsCachedAsync(1031));
        Open(103).WaitForAssertion(() => _ctx.JSInterop.VerifyInvoke("renderPdf", 2), Wait);

        // Exactly one miss and one hit for resource version 1031.
        Assert.Single(ConsoleLines, l => l.StartsWith("[PdfCache] Cache MISS for ResourceVersionId 1031"));
        Assert.Single(ConsoleLines, l => l == "[PdfCache] Cache HIT for ResourceVersionId 1031");
    }

    [Fact]
    public async Task ALoadThatTimesOutRemovesTheOverlay_AndSaysSo()
    {
        await SignInAsync("alice", "subscription");
        // Registered in the bUnit container, which wins over the fallback scope: a 300 ms timeout
        // over a network that never answers.
        _ctx.Services.AddHttpClient("Authenticated", c => (c.BaseAddress, c.Timeout) = (_fixture.Api.BaseAddress, TimeSpan.FromMilliseconds(300)))
            .ConfigurePrimaryHttpMessageHandler(() => new SlowNetwork());

        var viewer = Open(101);

        // The overlay goes away even though the load failed, and console.error records the
        // failure.
        viewer.WaitForAssertion(() => Assert.Empty(viewer.FindAll(".resource-loading-overlay")), Wait);
        Assert.StartsWith("[ResourceViewer] Load failed", (string)_ctx.JSInterop.VerifyInvoke("console.error").Arguments[0]!);
    }

    [Fact]
    public async Task EvictionDropsTheLeastRecentlyUsedUntilTheCacheFits()
    {
        var cache = new PdfCacheService();
        // Three entries of 600 KiB each.
        var bytes = new byte[600 * 1024];
        Random.Shared.NextBytes(bytes);
        foreach (var id in new[] { 9001, 9002, 9003 })
        {
            await cache.CachePdfAsync(id, 1, 1, bytes);
        }
        // The read makes 9001 the most recently used entry.
        Assert.NotNull(await cache.GetCachedPdfAsync(9001));

        // Per the expected result, eviction removes 9002 and 9003, the least recently used, and
        // keeps 9001.
        await cache.EvictOldEntriesAsync(1);

        var cached = new[] { await cache.IsCachedAsync(9001), await cache.IsCachedAsync(9002), await cache.IsCachedAsync(9003) };
        Assert.Equal([true, false, false], cached);
        await cache.RemoveCachedPdfAsync(9001);
    }

    [Fact]
    public async Task WithoutSecureStorageTheKeyFileKeepsTheCacheReadableAfterARestart()
    {
        var keyFile = Path.Combine(FileSystem.CacheDirectory, "pdf-cache", ".cache-key");
        // Secure storage fails only for the cache's key, so the service has to keep the key in the
        // file instead.
        using (Swap(typeof(SecureStorage), new NoPdfKeyStorage(SecureStorage.Default), SecureStorage.Default))
        {
            await new PdfCacheService().CachePdfAsync(9100, 1, 1, [1, 2, 3]);
            Assert.True(File.Exists(keyFile));

            // A second instance, as after a restart, reads the bytes back through the key file.
            Assert.Equal([1, 2, 3], await new PdfCacheService().GetCachedPdfAsync(9100));
        }
        // Cleanup runs after the default storage is restored.
        await new PdfCacheService().RemoveCachedPdfAsync(9100);
        File.Delete(keyFile);
    }

    private static async Task WaitUntil(Func<Task<bool>> condition)
    {
        // The condition is checked before each 50 ms delay; once Wait has passed, the assertion
        // fails the test.
        for (var end = DateTime.UtcNow + Wait; !await condition(); await Task.Delay(50))
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
        }
    }

    /// <summary>Sets an Essentials implementation through the package's own hook, as the host does; disposing restores it.</summary>
    private static IDisposable Swap(Type essential, object implementation, object original)
    {
        // SetDefault is found whatever its visibility; the null-forgiving operator means a missing
        // hook throws when invoked.
        var hook = essential.GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!;
        hook.Invoke(null, [implementation]);
        return new Restore(() => hook.Invoke(null, [original]));
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    private sealed class RecordingLauncher : ILauncher
    {
        public List<Uri> Opened { get; } = [];
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) { Opened.Add(uri); return Task.FromResult(true); }
        /// <summary>
        /// File requests are not recorded and report failure.
        /// </summary>
        public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(false);
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    }

    /// <summary>A network on which no answer comes in time.</summary>
    private sealed class SlowNetwork : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Waits until cancellation; the client's timeout cancels the token, so the request
            // throws before a response is returned.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return new HttpResponseMessage();
        }
    }

    /// <summary>Secure storage that fails for the PDF cache key only (as when the platform store is unavailable).</summary>
    private sealed class NoPdfKeyStorage(ISecureStorage inner) : ISecureStorage
    {
        /// <summary>
        /// Only the PDF cache key throws; every other key reaches the real storage.
        /// </summary>
        public Task<string?> GetAsync(string key) => key == "PdfCache_EncryptionKey" ? throw new InvalidOperationException() : inner.GetAsync(key);
        public Task SetAsync(string key, string value) => key == "PdfCache_EncryptionKey" ? throw new InvalidOperationException() : inner.SetAsync(key, value);
        public bool Remove(string key) => inner.Remove(key);
        public void RemoveAll() => inner.RemoveAll();
    }

    public void Dispose()
    {
        _ctx.Dispose();
        _scope.Dispose();
    }
}
