namespace TelriLor
{
    public interface INotificationService
    {
        void CreateNotificationChannel();
        /// <summary>
        /// msg is an out parameter, so every implementation must assign it before returning.
        /// </summary>
        bool SupportsNotifications(out string msg);
        void NotifyLocal(string title, string body);

        // Handling token generating and saving on client
        string GetToken();
        string LoadToken();
        void SetToken(string token);

        //Handle name of the device
        string GetName();
    }
}
