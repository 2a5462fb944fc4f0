// Stand-in for FTDI's FTD2XX_NET driver wrapper and for the MWZ unit behind it, written from the
// calls in USBcom.cs. The environment variable FTD2XX_DEVICES names a folder; each subfolder is
// one attached adapter, named by its USB description. In the unit's folder every frame sent is
// appended to the file "sent", ":W" and ":K" store their payload as the files "R" and "L", and
// after ":X" the next Read hands out the content of the file "X" (T, V, R, L), if there is one.
using System;
using System.IO;

namespace FTD2XX_NET
{
	public class FTDI
	{
		public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND }
		public enum FT_DATA_BITS { FT_BITS_8 = 8 }
		public enum FT_STOP_BITS { FT_STOP_BITS_1 = 0 }
		public enum FT_PARITY { FT_PARITY_NONE = 0 }
		public enum FT_FLOW_CONTROL { FT_FLOW_NONE = 0 }
		public enum FT_PURGE { FT_PURGE_RX = 1, FT_PURGE_TX = 2 }

		string geraet;
		string antwort = "";

		//##############################################################
		string[] Geraete()
		{
			string ordner = Environment.GetEnvironmentVariable("FTD2XX_DEVICES");

			return Directory.Exists(ordner) ? Directory.GetDirectories(ordner) : new string[0];
		}

		//##############################################################
		public FT_STATUS GetNumberOfDevices(ref uint anzahl)
		{
			anzahl = (uint)Geraete().Length;
			return FT_STATUS.FT_OK;
		}

		//##############################################################
		public FT_STATUS OpenByDescription(string beschreibung)
		{
			geraet = Array.Find(Geraete(), ordner => Path.GetFileName(ordner) == beschreibung);
			return geraet == null ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
		}

		public FT_STATUS SetBaudRate(uint baudrate) { return FT_STATUS.FT_OK; }

		public FT_STATUS SetDataCharacteristics(FT_DATA_BITS bits, FT_STOP_BITS stopbits, FT_PARITY paritaet) { return FT_STATUS.FT_OK; }

		public FT_STATUS SetFlowControl(FT_FLOW_CONTROL flusskontrolle, byte xon, byte xoff) { return FT_STATUS.FT_OK; }

		public FT_STATUS SetTimeouts(uint lesen, uint schreiben) { return FT_STATUS.FT_OK; }

		//##############################################################
		public FT_STATUS Purge(FT_PURGE puffer)
		{
			antwort = "";
			return FT_STATUS.FT_OK;
		}

		//##############################################################
		public FT_STATUS Write(string daten, int anzahl, ref uint geschrieben)
		{
			string rahmen = daten.Substring(0, anzahl);
			string befehl = rahmen.Substring(1, 1);

			File.AppendAllText(Path.Combine(geraet, "sent"), rahmen + "\n");

			if (befehl == "W" || befehl == "K")
			{
				File.WriteAllText(Path.Combine(geraet, befehl == "W" ? "R" : "L"), rahmen.Substring(2));
			}

			string datei = Path.Combine(geraet, befehl);
			antwort = File.Exists(datei) ? File.ReadAllText(datei).Trim() : "";

			geschrieben = (uint)anzahl;
			return FT_STATUS.FT_OK;
		}

		//##############################################################
		public FT_STATUS Read(out string daten, uint anzahl, ref uint gelesen)
		{
			daten = antwort.Substring(0, Math.Min((int)anzahl, antwort.Length));
			antwort = antwort.Substring(daten.Length);

			gelesen = (uint)daten.Length;
			return FT_STATUS.FT_OK;
		}

		//##############################################################
		public FT_STATUS Close()
		{
			geraet = null;
			antwort = "";
			return FT_STATUS.FT_OK;
		}
	}
}
