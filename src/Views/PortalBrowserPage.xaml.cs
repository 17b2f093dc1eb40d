/*
 * Receives a URL, title and guidance text as Shell query parameters and opens that URL in the
 * page's view model. Each setter unescapes its value, stores it and calls ApplyQuery, so Open can
 * run again for each parameter that arrives after the URL.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using ProcurementMaui.ViewModels;

using Microsoft.Maui.Controls.Xaml;

namespace ProcurementMaui.Views;

[QueryProperty(nameof(QueryUrl), "url")]
[QueryProperty(nameof(QueryTitle), "title")]
[QueryProperty(nameof(QueryGuidance), "guidance")]
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PortalBrowserPage : ContentPage
{
    private readonly PortalBrowserViewModel _vm;

    public PortalBrowserPage(PortalBrowserViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        _vm = vm;
        // PortalWeb is created by InitializeComponent, so the view model can only be attached to
        // it after that call.
        vm.Attach(PortalWeb);
    }

    private string _queryUrl;
    private string _queryTitle;
    private string _queryGuidance;

    public string QueryUrl
    {
        set
        {
            _queryUrl = Decode(value);
            ApplyQuery();
        }
    }

    public string QueryTitle
    {
        set
        {
            _queryTitle = Decode(value);
            ApplyQuery();
        }
    }

    public string QueryGuidance
    {
        set
        {
            _queryGuidance = Decode(value);
            ApplyQuery();
        }
    }

    private void ApplyQuery()
    {
        // Title or guidance that arrive before the URL stay in their fields until the URL comes.
        if (string.IsNullOrWhiteSpace(_queryUrl))
            return;
        _vm.Open(_queryUrl, _queryTitle, _queryGuidance);
    }

    private static string Decode(string value)
    {
        // Null or blank input becomes "", which ApplyQuery treats as no URL.
        if (string.IsNullOrWhiteSpace(value))
            return "";
        // If unescaping throws, the raw text is used instead.
        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch
        {
            return value;
        }
    }
}
