namespace draroTec.Services
{
    /// <summary>
    /// The "recording route" notification.
    /// </summary>
    public interface INotificationService
    {
        void Show(string title, string text, int id);
        void Cancel(int id);
    }
}
