/*
 * Enumerates nine menu entries as named values, from Tickets through Nearby.
 */
using System.Collections.Generic;

namespace TelriLor
{
    public enum MenuItemEntry
    {
        Tickets,
        Map,
        Routes,
        Queue,
        Logout,
        DueSoon,
        Search,
        Settings,
        Nearby
    }
}
