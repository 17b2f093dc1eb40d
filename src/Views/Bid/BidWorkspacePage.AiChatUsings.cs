namespace ProcurementMaui.Views.Bid;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HtmlToOpenXml;
using Markdig;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Networking;
using ProcurementMaui.Models.AI;
using ProcurementMaui.Models.Bid;
using ProcurementMaui.Services.AI;
using ProcurementMaui.Services.Api;
using ProcurementMaui.Services.Bid;
using ProcurementMaui.Services.Chat;
using ProcurementMaui.Services.Settings;
using ReverseMarkdown;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{}
