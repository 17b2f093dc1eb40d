/*
 * Hosts a help view model as binding context, passes the Shell "topic" query value to it, and
 * sends the hardware back button through its close command.
 */
using Microsoft.Maui.Controls;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views {
    [QueryProperty(nameof(Topic), "topic")]
    public partial class HelpPage : ContentPage {
        private readonly HelpViewModel _vm;

        public HelpPage(HelpViewModel vm) {
            InitializeComponent();
            BindingContext = _vm = vm;
        }

        /// <summary>Query-param setter — kalder Shell med ?topic=xxx.</summary>
        public string Topic { set => _vm.Topic = value; }

        protected override bool OnBackButtonPressed() {
            if (_vm.CloseCommand.CanExecute(null))
                _vm.CloseCommand.Execute(null);
            // Returning true consumes the press, so the page never pops itself, even when
            // CloseCommand cannot execute.
            return true;
        }
    }
}
