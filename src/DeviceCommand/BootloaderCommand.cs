namespace BatteryTester_BT1100.DeviceCommand
{
    /// <summary>
    ///     更新韌體: the tester is switched to bootloader mode and its flash rewritten with a .bin file
    /// </summary>
    class BootloaderCommand
    {
        // 切換到bootloader mode所佔的百分比
        const int START_PERCENT = 10;

        public delegate void didChangeToBootloaderModeProgress(int iPercent);

        /// <summary>
        ///     Device detection pauses while the update runs. A failure reaches the caller as the
        ///     exception RewriteFlash throws.
        /// </summary>
        public void doUpdateFirmware(string sBinFilePath, didChangeToBootloaderModeProgress controlProgressBar)
        {
            Command.isUpdating = true;
            try
            {
                Command objCommand = new Command();
                objCommand.doBootLoader();
                controlProgressBar(START_PERCENT);
                objCommand.RewriteFlash(controlProgressBar, START_PERCENT, sBinFilePath);
            }
            finally
            {
                // The tester comes back under its own IDs, so the next detection handshakes again
                // and reads the new firmware version.
                Command.sComPortName = null;
                Command.isUpdating = false;
            }
        }
    }
}
