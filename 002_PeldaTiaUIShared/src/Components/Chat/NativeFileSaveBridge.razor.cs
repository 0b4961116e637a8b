using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

namespace PeldaTia.UI.Shared.Components.Chat;

/// <summary>
/// Hosts the C# entry point for native file export. Once rendered, if the host
/// registered an <see cref="INativeFileSaver"/>, it tells the client-side
/// <c>beldatixFileSave</c> module to route saves through it instead of the browser
/// download fallback. On hosts with no implementation nothing is registered and
/// exports keep downloading.
/// </summary>
public partial class NativeFileSaveBridge : ComponentBase, IAsyncDisposable
{
    [Inject] private ILogger<NativeFileSaveBridge> Logger { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    private INativeFileSaver? _saver;
    private DotNetObjectReference<NativeFileSaveBridge>? _dotNetRef;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        // Resolved optionally: hosts without a native saver leave it unregistered, and exports
        // keep the browser download path.
        _saver = Services.GetService(typeof(INativeFileSaver)) as INativeFileSaver;
        if (_saver is null)
        {
            return;
        }

        try
        {
            _dotNetRef = DotNetObjectReference.Create(this);
            // Only handed to JS when a saver exists, so _dotNetRef being set marks that this
            // instance made the registration.
            await JS.InvokeVoidAsync("beldatixFileSave.registerNativeSaver", _dotNetRef);
        }
        catch (JSException ex)
        {
            // Nothing was registered, so DisposeAsync must not unregister.
            _dotNetRef?.Dispose();
            _dotNetRef = null;
            Logger.LogWarning(ex, "Could not register the native file saver; exports fall back to browser downloads.");
        }
    }

    /// <summary>Called from the client when a save is routed through the native saver.</summary>
    [JSInvokable]
    public async Task<bool> SaveAsync(string fileName, string contentType, byte[] content)
    {
        // Guards a call that arrives without a saver; false tells the client the save didn't
        // happen.
        if (_saver is null)
        {
            return false;
        }

        try
        {
            await _saver.SaveAsync(fileName, contentType, content);
            return true;
        }
        catch (Exception ex)
        {
            // Failures are logged and reported as false instead of thrown across the interop
            // boundary.
            Logger.LogError(ex, "Native file save failed for {FileName}", fileName);
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only tear down the registration this instance actually made. A short-lived
        // instance that never registered must not clear the active saver, so this is
        // a no-op (not a clear) when no delegate was ever handed to JS.
        if (_dotNetRef is null)
        {
            return;
        }

        try
        {
            // Passing null unregisters the saver in the client module.
            await JS.InvokeVoidAsync("beldatixFileSave.registerNativeSaver", null);
        }
        catch
        {
            // No-op during teardown when the JS interop is unavailable.
        }

        _dotNetRef.Dispose();
    }
}
