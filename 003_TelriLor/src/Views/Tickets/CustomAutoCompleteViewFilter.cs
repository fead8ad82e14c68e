using System;
using Telerik.XamarinForms.Input;
using Telerik.XamarinForms.Input.AutoComplete;

namespace TelriLor
{
    /// <summary>
    /// Suggests the subcodes that contain the typed text, ignoring case.
    /// </summary>
    public class CustomAutoCompleteViewFilter : IAutoCompleteFilter
    {
        public bool Filter(object item, string searchText, CompletionMode completionMode)
        {
            // Items must be SubcodeInfo, or the cast throws. Null text or search counts as empty,
            // so an empty search matches every item.
            string text = ((TicketViewModel.SubcodeInfo)item).Text ?? "";
            return text.IndexOf(searchText ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
