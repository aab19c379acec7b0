namespace draroTec.ViewModel.Map
{
    /// <summary>
    /// The busy spinner of the stand-description tool while the offline subarea is looked up. It
    /// drives StandDescriptionRunning, the flag the online lookup sets, so one spinner serves both.
    /// </summary>
    public class MapActivityIndicatorViewModel
    {
        public void StartActivityIndicator()
        {
            App.Locator.Map.StandDescriptionRunning = true;
        }

        public void StopActivityIndicator()
        {
            App.Locator.Map.StandDescriptionRunning = false;
        }
    }
}
