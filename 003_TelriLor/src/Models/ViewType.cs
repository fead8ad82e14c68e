namespace TelriLor
{
    /*
     * Used to determine what view type to choose depending on user context
     */
    public enum ViewType
    {
        LoginView,
        SignUpView,
        PasswordResetView,
        /// <summary>
        /// LoginType has no member matching this view; it exists only here.
        /// </summary>
        TryLoginView
    }
}
