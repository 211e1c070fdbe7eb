namespace BatteryTester_BT1100.Views
{
    /// <summary>
    ///     A page that Switcher shows in PageControl
    /// </summary>
    public interface ISwitchable
    {
        void UtilizeState(object state);
    }
}
