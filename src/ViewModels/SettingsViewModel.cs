using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementCore.Data;
using ProcurementCore.Fit;
using ProcurementCore.Profile;
using ProcurementCore.Services;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

public partial class SettingsViewModel : BaseViewModel
{
    /// <summary>
    /// The source generator turns each field into a public property (SendgridKey, HasSendgridKey,
    /// ...) that raises change notifications. Bindings and code must go through the property,
    /// because writing the field directly notifies nothing.
    /// </summary>
    [ObservableProperty] string _sendgridKey = null!;
    [ObservableProperty] bool _hasSendgridKey;
    [ObservableProperty] string _gmailAddress = null!;
    [ObservableProperty] string _gmailAppPassword = null!;
    [ObservableProperty] bool _hasGmailPassword;
    [ObservableProperty] string _nbonUsername = null!;
    [ObservableProperty] string _nbonPassword = null!;
    [ObservableProperty] bool _hasNbonPassword;
    [ObservableProperty] string _bidsUsername = null!;
    [ObservableProperty] string _bidsPassword = null!;
    [ObservableProperty] bool _hasBidsPassword;
    [ObservableProperty] string _ontarioUsername = null!;
    [ObservableProperty] string _ontarioPassword = null!;
    [ObservableProperty] bool _hasOntarioPassword;
    [ObservableProperty] string _credError = null!;
    [ObservableProperty] string _gmailTestStatus = null!;
    /// <summary>
    /// This is nullable, so each test result has a third state besides true and false, and it
    /// starts as null.
    /// </summary>
    [ObservableProperty] bool? _gmailTestOk;
    [ObservableProperty] string _nbonTestStatus = null!;
    [ObservableProperty] bool? _nbonTestOk;
    [ObservableProperty] string _bidsTestStatus = null!;
    [ObservableProperty] bool? _bidsTestOk;
    [ObservableProperty] string _ontarioTestStatus = null!;
    [ObservableProperty] bool? _ontarioTestOk;
    [ObservableProperty] string _sapBnTestStatus = null!;
    [ObservableProperty] bool? _sapBnTestOk;

    [ObservableProperty] string _newSender = null!;
    [ObservableProperty] double _relevanceThreshold;
    [ObservableProperty] string _profileVersion = null!;
    [ObservableProperty] string _profileError = null!;
    [ObservableProperty] string _mailCheckSummary = null!;
    [ObservableProperty] string _mailCheckDetail = null!;
    [ObservableProperty] string _mailCheckError = null!;
    [ObservableProperty] string _appVersionText = null!;
    [ObservableProperty] string _updateStatusText = null!;

    [ObservableProperty] string _fitOverviewError = null!;
}
