/*
 * Outcome codes stored in GeneralResult.Status. Callers compare against OK to accept a result.
 */
using System;

namespace QuataNex {
    public enum GeneralStatus {
        OK = 0,
        Unauthorized = 1,
        Timeout = 2,
        Exception = 3,
        InvalidStatus = 4
    }
}
