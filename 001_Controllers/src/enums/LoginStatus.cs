/*
 * Outcome codes for a login attempt, stored in LoginResult.Status.
 */
using System;

namespace QuataNex {
    public enum LoginStatus {
        OK = 0,
        InvalidCredentials = 1,
        Timeout = 2,
        Exception = 3,
        InvalidStatus = 4
    }
}
