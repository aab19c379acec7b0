namespace draroTec.ViewModel.Map
{
    /// <summary>
    /// Location tracking modes; Wait is one of the four values.
    /// </summary>
    public enum LocationState
    {
        On,
        Locked,
        Off,
        Wait
    }
}
