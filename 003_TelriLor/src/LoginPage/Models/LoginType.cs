/*
 * Lists three login modes: normal, sign-up and password reset.
 */
namespace TelriLor
{
    public enum LoginType
    {
        Normal,
        SignUp,
        PasswordReset 
    }
}
