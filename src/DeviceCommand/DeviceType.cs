/*
 * Two enums: the mode a detected tester is in, and a command's kind; UNKNOW stands for no tester.
 */
namespace BatteryTester_BT1100.DeviceCommand
{
    public enum DEVICE_TYPE
    {
        UNKNOW,
        BOOTLOAD_ONLY,
        READWRITE,
        READ
    }

    public enum COMMAND_TYPE
    {
        COMMAND_TYPE_UNKNOW,
        COMMAND_TYPE_GET_DATA,
        COMMAND_TYPE_GET_STATUS,
        COMMAND_TYPE_ERASE_DATA
    }
}
