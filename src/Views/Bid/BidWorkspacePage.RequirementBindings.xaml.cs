/*
 * Gives read, write and source access to the properties of a BidRequirementDto through small
 * static methods grouped by property: a getter, usually a setter, and a source method. Each
 * property getter returns a pair of the value and a flag showing whether an item was passed, so a
 * null item reads as (null, false) instead of throwing. Setters ignore a null item. The methods
 * keep no shared state and need no call order, and numbered twins such as GetExternalRef1 and
 * GetExternalRef2 have identical bodies.
 */
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.Messaging;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.Views.Bid;

public partial class BidWorkspacePage : ContentPage
{
    private sealed partial class BindingAccessors
    {
        /// <summary>
        /// For an item whose ExternalRef is "A-7" this yields ("A-7", true); for a null item it
        /// yields default, which is (null, false), so the flag, not the string, separates a missing
        /// item from a missing reference.
        /// </summary>
        private static ValueTuple<string, bool> GetExternalRef1(BidRequirementDto a)
        {
            if (a != null)
            {
                return new ValueTuple<string, bool>(a.ExternalRef, true);
            }
            return default(ValueTuple<string, bool>);
        }

        /// <summary>
        /// Stores b unchanged, null included; with no item the call does nothing and reports
        /// nothing back.
        /// </summary>
        private static void SetExternalRef1(BidRequirementDto a, string b)
        {
            if (a != null)
            {
                a.ExternalRef = b;
            }
        }

        /// <summary>
        /// Returns the item itself, null included, as the object the ExternalRef value is read
        /// from.
        /// </summary>
        private static object GetExternalRefSource1(BidRequirementDto a)
        {
            return a;
        }

        private static ValueTuple<string, bool> GetExternalRef2(BidRequirementDto a)
        {
            if (a != null)
            {
                return new ValueTuple<string, bool>(a.ExternalRef, true);
            }
            return default(ValueTuple<string, bool>);
        }

        private static void SetExternalRef2(BidRequirementDto a, string b)
        {
            if (a != null)
            {
                a.ExternalRef = b;
            }
        }

        private static object GetExternalRefSource2(BidRequirementDto a)
        {
            return a;
        }

        /// <summary>
        /// TranslationBadge has getters and source methods but no setter, so through these
        /// accessors the badge can be read and never written.
        /// </summary>
        private static ValueTuple<string, bool> GetTranslationBadge1(BidRequirementDto a)
        {
            if (a != null)
            {
                return new ValueTuple<string, bool>(a.TranslationBadge, true);
            }
            return default(ValueTuple<string, bool>);
        }

        private static object GetTranslationBadgeSource1(BidRequirementDto a)
        {
            return a;
        }

        private static ValueTuple<string, bool> GetTranslationBadge2(BidRequirementDto a)
        {
            if (a != null)
            {
                return new ValueTuple<string, bool>(a.TranslationBadge, true);
            }
            return default(ValueTuple<string, bool>);
        }

        private static object GetTranslationBadgeSource2(BidRequirementDto a)
        {
            return a;
        }

        /// <summary>
        /// A non-null item gives (RequirementText, true) even when the text is null, so true means
        /// the item existed, not that text is present.
        /// </summary>
        private static ValueTuple<string, bool> GetRequirementText(BidRequirementDto a)
        {
            if (a != null)
            {
                return new ValueTuple<string, bool>(a.RequirementText, true);
            }
            return default(ValueTuple<string, bool>);
        }

        private static void SetRequirementText(BidRequirementDto a, string b)
        {
            if (a != null)
            {
                a.RequirementText = b;
            }
        }

        private static object GetRequirementTextSource(BidRequirementDto a)
        {
            return a;
        }

        private static ValueTuple<string, bool> GetDraftCode1(BidRequirementDto a)
        {
            if (a != null)
            {
                return new ValueTuple<string, bool>(a.DraftCode, true);
            }
            return default(ValueTuple<string, bool>);
        }

        /// <summary>
        /// Like the other setters here, this does not check, trim or otherwise change b before
        /// storing it.
        /// </summary>
        private static void SetDraftCode1(BidRequirementDto a, string b)
        {
            if (a != null)
            {
                a.DraftCode = b;
            }
        }

        private static object GetDraftCodeSource1(BidRequirementDto a)
        {
            return a;
        }

        private static ValueTuple<string, bool> GetDraftCode2(BidRequirementDto a)
        {
            if (a != null)
            {
                return new ValueTuple<string, bool>(a.DraftCode, true);
            }
            return default(ValueTuple<string, bool>);
        }

        private static void SetDraftCode2(BidRequirementDto a, string b)
        {
            if (a != null)
            {
                a.DraftCode = b;
            }
        }

        private static object GetDraftCodeSource2(BidRequirementDto a)
        {
            return a;
        }

        /// <summary>
        /// FinalCode and FinalComment follow the same null rules as the draft code accessors above.
        /// </summary>
        private static ValueTuple<string, bool> GetFinalCode(BidRequirementDto a)
        {
            if (a != null)
            {
                return new ValueTuple<string, bool>(a.FinalCode, true);
            }
            return default(ValueTuple<string, bool>);
        }

        private static void SetFinalCode(BidRequirementDto a, string b)
        {
            if (a != null)
            {
                a.FinalCode = b;
            }
        }

        private static object GetFinalCodeSource(BidRequirementDto a)
        {
            return a;
        }

        private static ValueTuple<string, bool> GetFinalComment(BidRequirementDto a)
        {
            if (a != null)
            {
                return new ValueTuple<string, bool>(a.FinalComment, true);
            }
            return default(ValueTuple<string, bool>);
        }

        private static void SetFinalComment(BidRequirementDto a, string b)
        {
            if (a != null)
            {
                a.FinalComment = b;
            }
        }

        private static object GetFinalCommentSource(BidRequirementDto a)
        {
            return a;
        }

        /// <summary>
        /// Unlike every other getter here, this one does not check for null and always reports
        /// true, so (null, true) is possible and the flag cannot reveal a missing item.
        /// </summary>
        private static ValueTuple<BidRequirementDto, bool> GetRequirementSelf(BidRequirementDto a)
        {
            return new ValueTuple<BidRequirementDto, bool>(a, true);
        }
    }


}
