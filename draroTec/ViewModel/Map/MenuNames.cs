namespace draroTec.ViewModel.Map
{
    /// <summary>
    /// Map tools reported to the usage statistics service by their number. The numbers 1, 2, 8
    /// and 12 are sent for other actions, so they are not used here.
    /// </summary>
    public enum MenuNames
    {
        StandDescription = 3,
        Identify = 4,
        Navigation = 5,
        ShowCoordinates = 6,
        Measure = 7
    }
}
