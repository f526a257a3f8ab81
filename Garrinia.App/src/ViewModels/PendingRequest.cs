/*
 * Wraps one incoming transfer prompt, with its display text computed once at construction,
 * including the folder-aware summary that Format.Items builds from the sender's chosen folders.
 */
using Garrinia.Core.Server;

namespace Garrinia.App.ViewModels;

/// A transfer prompt waiting for an answer.
public sealed class PendingRequest(TransferPromptRequest request)
{
    public TransferPromptRequest Request { get; } = request;
    public string RequestId { get; } = request.RequestId;
    public string Title { get; } = $"{request.Sender.Name} wants to send";
    public string Detail { get; } = Format.Items(request.Items, request.Dirs);
    /// <summary>
    /// An empty string means the sender is known, which UnknownVisibility turns into a collapsed
    /// warning.
    /// </summary>
    public string Unknown { get; } = request.IsKnown ? "" : "Not a known device";

    public Microsoft.UI.Xaml.Visibility UnknownVisibility =>
        Unknown.Length > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public Microsoft.UI.Xaml.Visibility AddVisibility =>
        Request.CanAddDevice ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
}
