using Microsoft.UI.Xaml;
using Garrinia.Core.Server;

namespace Garrinia.App.ViewModels;

/// <summary>
/// An incoming offer waiting on a decision. Strings come from Format because the XAML
/// wants them ready made.
/// </summary>
public sealed class PendingRequest
{
    /// <summary>
    /// Every string is fixed at construction, so later changes to the request are not reflected.
    /// </summary>
    public PendingRequest(TransferPromptRequest request)
    {
        Request = request;
        RequestId = request.RequestId;
        Title = request.Sender.Name + " wants to send";
        Detail = Format.Items(request.Items);
        // An empty string here means known, and it drives UnknownVisibility.
        Unknown = request.IsKnown ? "" : "Not a known device";
    }

    public TransferPromptRequest Request { get; }
    public string RequestId { get; }
    public string Title { get; }
    public string Detail { get; }
    public string Unknown { get; }

    public Visibility UnknownVisibility => Unknown.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AddVisibility => Request.CanAddDevice ? Visibility.Visible : Visibility.Collapsed;
}
