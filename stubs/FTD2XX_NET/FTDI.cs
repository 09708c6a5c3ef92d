// Stand-in for FTDI's managed D2XX wrapper FTD2XX_NET (not served by any registry here): only the
// types that CommFtdi uses, with the D2XX driver's status codes and chip types.
using System;

namespace FTD2XX_NET
{
    public class FTDI
    {
        /// <summary>Status codes of the D2XX driver calls.</summary>
        public enum FT_STATUS : uint
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        }

        /// <summary>Chip types reported in the device list.</summary>
        public enum FT_DEVICE : uint
        {
            FT_DEVICE_BM = 0,
            FT_DEVICE_AM,
            FT_DEVICE_100AX,
            FT_DEVICE_UNKNOWN,
            FT_DEVICE_2232,
            FT_DEVICE_232R,
            FT_DEVICE_2232H,
            FT_DEVICE_4232H,
            FT_DEVICE_232H
        }

        /// <summary>One entry of the driver's device list.</summary>
        public class FT_DEVICE_INFO_NODE
        {
            public UInt32 Flags;
            public FT_DEVICE Type;
            public UInt32 ID;
            public UInt32 LocId;
            public string SerialNumber;
            public string Description;
            public IntPtr ftHandle;
        }
    }
}
