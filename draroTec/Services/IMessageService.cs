namespace draroTec.Services
{
    public interface IMessageService
    {
        /// <summary>
        /// A short toast.
        /// </summary>
        void ShortAlert(string message);
    }
}
