/*
 * Null-guarded accessors read and write a bid note's Body and return the note as a source object,
 * so a missing note gives a false flag or no change instead of an exception.
 */
namespace ProcurementMaui.Views.Bid;

public partial class BidWorkspacePage : ContentPage
{
    private sealed partial class NoteBindings
    {
        private static System.ValueTuple<string, bool> GetBody(ProcurementMaui.Models.BidNoteDto a)
        {
            if (a != null)
            {
                return new System.ValueTuple<string, bool>(a.Body, true);
            }
            // A null note yields (null, false), and the false flag tells the caller no value was
            // read.
            return default(System.ValueTuple<string, bool>);
        }

        private static void SetBody(ProcurementMaui.Models.BidNoteDto a, string b)
        {
            // Writing to a null note is silently skipped.
            if (a != null)
            {
                a.Body = b;
            }
        }

        private static object GetSource(ProcurementMaui.Models.BidNoteDto a)
        {
            return a;
        }
    }
}
