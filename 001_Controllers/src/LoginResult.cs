/*
 * Holds the outcome of a login attempt: its status, a message and the login response.
 */
using PolarisApi;

namespace QuataNex {
    public class LoginResult {

        public LoginStatus Status;
        public string Message;

        public LoginResponse Response;

        public LoginResult() {
        }
    }
}
