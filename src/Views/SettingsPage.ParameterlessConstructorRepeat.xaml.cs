/*
 * Constructs the settings page and loads its XAML-defined layout when created.
 */
using ProcurementMaui.Services;
using System.Net.Http.Json;
using System.Text.Json;

namespace ProcurementMaui.Views;

public partial class SettingsPage : ContentPage
{
	public SettingsPage()
	{
		InitializeComponent();
	}
}
