using System;
using System.IO.Ports;
using FTD2XX_NET;

namespace MWZ
{
	/// <summary>
	/// Wraps one FTDI device found by its description. Each MWZfunktionen call opens it, does one
	/// exchange and closes it again.
	/// </summary>
	class USBcom
	{
		const string USBname = "MWZ";

		uint Baudrate = 19200;
		uint timeout = 200;

		FTDI myFtdiDevice = new FTD2XX_NET.FTDI();

		uint ftdiDeviceCount = 0;

		//##############################################################################
		public int Open()
		{
			// Determine the number of FTDI devices connected to the machine
			if (myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount) != FTDI.FT_STATUS.FT_OK)
			{
				// The error codes let the caller tell the failed step apart: -1 count failed, -2
				// no device, -3 open failed, -4 setup failed.
				return -1;
			}

			// Check status
			if (ftdiDeviceCount == 0)
			{
				return -2;
			}

			// Open by description
			if (myFtdiDevice.OpenByDescription(USBname) != FTDI.FT_STATUS.FT_OK)
			{
				// Only a device whose USB description matches USBname is opened. Other FTDI
				// adapters on the machine are ignored.
				return -3;
			}

			// Set up device data parameters
			// Set Baud rate
			if (myFtdiDevice.SetBaudRate(Baudrate) != FTDI.FT_STATUS.FT_OK)
			{
				return -4;
			}

			// Set data characteristics - Data bits, Stop bits, Parity
			if (myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE) != FTDI.FT_STATUS.FT_OK)
			{
				return -4;
			}

			// Set flow control - no flow control
			if (myFtdiDevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0) != FTDI.FT_STATUS.FT_OK)
			{
				return -4;
			}

			// Set read and write timeout
			if (myFtdiDevice.SetTimeouts(timeout, timeout) != FTDI.FT_STATUS.FT_OK)
			{
				// With 200 ms timeouts a device that does not answer makes Read return short
				// instead of blocking.
				return -4;
			}

			//Reset RX-Buffer
			if (myFtdiDevice.Purge(FTDI.FT_PURGE.FT_PURGE_RX) != FTDI.FT_STATUS.FT_OK)
			{
				// Purging both buffers drops leftover bytes from an earlier exchange, so the next
				// reply starts at a frame boundary.
				return -4;
			}

			//Reset TX-Buffer
			if (myFtdiDevice.Purge(FTDI.FT_PURGE.FT_PURGE_TX) != FTDI.FT_STATUS.FT_OK)
			{
				return -4;
			}

			return 0;
		}//Open()

		//##############################################################################
		public int Send(string Sendedaten)
		{
			int countdata;
			uint countBuffer = 0;

			// The string length is passed as the byte count, so the frames are expected to hold
			// single-byte ASCII characters only.
			countdata = Sendedaten.Length;

			//data send
			if (myFtdiDevice.Write(Sendedaten, countdata, ref countBuffer) != FTDI.FT_STATUS.FT_OK)
			{
				return -1;
			}
			// Returns the bytes the driver accepted, which may be fewer than countdata. Callers in
			// MWZfunktionen ignore this value.
			return (Int32)countBuffer;
		}//Send()

		//##############################################################################
		public string Read(uint Anzahl)
		{
			string data = "";
			uint countBuffer = 0;

			if (myFtdiDevice.Read(out data, Anzahl, ref countBuffer) != FTDI.FT_STATUS.FT_OK)
			{
				return "";
			}
			else if(countBuffer!=Anzahl)
			{
				// A short read, for example after a timeout, gives an empty string. Callers detect
				// failure by checking the length.
				return "";
			}

			return data;
		}

		//##############################################################################
		public void Close()
		{
			myFtdiDevice.Close();
		}//Close()
	}
}
