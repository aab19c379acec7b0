namespace draroTec.Services
{
    public interface IFontService
    {
        /// <summary>
        /// The system font scale, 1 for the default size.
        /// </summary>
        double GetSystemFontScale();
    }
}
