/*
 * Exchanges ASCII hex frames with a USB device through one shared USBcom. Each method opens the
 * device, sends a command made of ':' and a letter, sometimes reads a reply of fixed length, and
 * then closes. Write methods encode the public fields into hex, and read methods parse replies
 * back into those same fields, so the fields act as the local copy of the device state. Telemetry
 * is returned through ref parameters instead.
 */
using System;
using System.IO.Ports;

namespace MWZ
{
	class MWZfunktionen
	{
		/// <summary>
		/// Shared by every method. Each call opens and closes it itself, so no connection is held
		/// between calls.
		/// </summary>
		USBcom USB = new USBcom();

		public decimal uin = 0.1M;
		public decimal winkel = 0.1M;
		public int umin;
		public int druck;

		public uint uinMin = 136;

		//Kennfeld und Einstellungen
		public uint zuendTimeout = 2344;
		public uint maxNockeEin = 30000;
		public uint anzMehrfachZuendungen = 5;
		public uint anzMehrfachfunken = 3;
		public uint funkenVerzoegerung = 5000;
		public uint ladeZeit = 3000;
		public uint funkenZeit = 2000;
		public uint uminMin = 33333;
		public uint uminMax = 8219;
		public uint volllast = 50;
		public uint teillast = 150;
		public uint unterspannung = 130;
		public bool zuendOut1 = true;
		public bool zuendOut2 = true;
		public bool zuendOut3 = false;
		/// <summary>
		/// The three tables are paired by index. The read and write methods loop exactly 16 times,
		/// so each array needs at least 16 entries.
		/// </summary>
		public int[] stuetzstellen = {1000,1150,1350,1500,1800,2100,2400,2700,3000,3300,3600,4000,5000,6000,7000,8000};
		public int[] kennfeld = {0,0,0,0,0,5,10,15,20,25,30,30,30,30,30,30};
		public int[] kennfeldTeillast = { 0,0,0,0,0,7,14,21,27,34,37,38,38,37,35,32};

		public uint softwareversion = 2;

		public int swv_eingelesen;

		//##############################################################
		public void debugstop()
		{
			// ":!" is sent only when Open returned 0, but Close runs either way.
			if(USB.Open()==0)
			{
				USB.Send(":!");
			}

			USB.Close();
		}

		//##############################################################
		public int telemetriedatenAuslesen(ref int umin, ref decimal winkel, ref decimal uin, ref int druck)
		{
			string data = "";
			string datauminter = "";
			string datawinkel = "";
			string datauin = "";
			string datadruck = "";
			decimal wert;
			decimal u;
			int p;
			int fehler;

			// On success fehler stays 0 and is what the method returns at the end.
			fehler = USB.Open();

			if (fehler == 0)
			{
                USB.Send(":T");
				// Reply layout in hex characters: 4 for the period, 4 for the angle, 2 for the
				// voltage and 2 for the pressure.
				data = USB.Read(12);
			}

			USB.Close();

			// A short or missing reply leaves all ref outputs unchanged. It then returns the Open
			// code, or -1 when the device opened but did not answer.
			if (data.Length != 12 )
			{
				return fehler != 0 ? fehler : -1;
			}

			datauminter = data.Substring(0, 4);

			datawinkel	= data.Substring(4, 4);

			datauin		= data.Substring(8, 2);

			datadruck	= data.Substring(10, 2);


			if (Convert.ToInt32(datauminter, 16)>0)
			{
				// The period is turned into umin as 60,000,000 / raw. For example, "3A98" is
				// 15000, which gives 4000. A raw value of 0 gives umin 0 instead of a division by
				// zero.
				umin = 60000000/Convert.ToInt32(datauminter , 16);
			}
			else
			{
				umin=0;
			}

            wert	= Convert.ToInt32(datawinkel ,16 ) * 180;
            // Maps 0..65535 onto 180..0. For example, raw 0 gives 180 and raw 65535 gives 0.
            winkel = 180 - (wert / 65535);

			u		= Convert.ToInt32(datauin, 16 );
			// For example, raw 0x8C is 140, and 140 / 11.8 is about 11.86.
			uin		= u / 11.8M;

			p		= Convert.ToInt32(datadruck, 16);
			// Integer division truncates toward zero. For example, raw 0xFF gives -500 and raw
			// 0x80 gives -64000/255 = -250.
			p *= (-500);
			p /= 255;
			druck = p;

			return fehler;
		}


        //##############################################################
        public int kennfeldSchreiben()
        {
            string data = ":K";
            Int64 rechner;

			for (int i = 0; i < 16; i++)
			{
				// Int64 is needed because 8000 * 268435455 already exceeds Int32. The added
				// 30000000 rounds to nearest: 1000 gives 4474, sent as "117A".
				rechner = stuetzstellen[i];
                rechner *= 268435455;
                rechner += 30000000;
				rechner /= 60000000;

				// The clamp keeps each word at 4 hex digits. Support points above about 14,650 all
				// become FFFF.
				if (rechner>65535)
				{
					rechner = 65535;
				}

                data = data + (string.Format("{0:X4}", rechner));
            }

			for (int i = 0; i < 16; i++)
			{
				// Encodes (180 - angle) * 65535 / 180, rounded. For example, 30 gives 54613
				// ("D555") and 0 gives "FFFF". The whole frame is ":K" plus 48 words, which
				// mirrors the 192-character reply in kennfeldLesen.
				rechner = 180 - kennfeld[i];
				rechner *= 65535;
				rechner += 90;
				rechner /= 180;

                data = data + (string.Format("{0:X4}", rechner));
            }

            for (int i = 0; i < 16; i++)
            {
                rechner = 180 - kennfeldTeillast[i];
                rechner *= 65535;
                rechner += 90;
                rechner /= 180;

                data = data + (string.Format("{0:X4}", rechner));
            }

			// The result of Send is not checked, so a return of 0 only means the device opened.
			if (USB.Open() == 0)
			{
                USB.Send(data);
            }
			else
			{
				USB.Close();
				return -1;
			}

            USB.Close();

			return 0;
		}//kennfeldSchreiben()

        //##############################################################
        public int kennfeldLesen()
        {
            Int64 rechner;
			string data = "";

			if (USB.Open() == 0)
			{
				USB.Send(":L");

				// 48 words of 4 hex digits each: the support points, then the full-load table,
				// then the part-load table.
				data = USB.Read(192);
			}

			USB.Close();

			if (data.Length != 192)
			{
                return -1;
            }

			for (int i= 0; i< 16; i++)
			{
                // Inverse of the write encoding, with rounding. For example, "117A" (4474) gives
                // (4474 * 60000000 + 134217728) / 268435455 = 1000.
                stuetzstellen[i] = Convert.ToInt32(((Convert.ToInt64(data.Substring((i*4), 4), 16)*60000000)+134217728)/268435455);
            }

            for (int i = 16; i < 32; i++)
			{
				rechner = Convert.ToInt32(data.Substring((i*4), 4), 16);
				rechner *= 180;

				if (rechner >32767)
				{
					// Adding half of 65535 before dividing rounds to nearest. For example, 54613 *
					// 180 + 32768 gives 150, and 180 - 150 = 30.
					rechner += 32768;
				}

				rechner /= 65535;

				if (rechner <= 180)
				{
					kennfeld[i-16] = Convert.ToInt32(180 - rechner);
				}
				else
				{
					kennfeld[i-16] = 0;
				}
			}

			for (int i = 32; i < 48; i++)
			{
				rechner = Convert.ToInt32(data.Substring((i * 4), 4), 16);
				rechner *= 180;

				if (rechner > 32767)
				{
					rechner += 32768;
				}

				rechner /= 65535;

				if (rechner <= 180)
				{
					kennfeldTeillast[i - 32] = Convert.ToInt32(180 - rechner);
				}
				else
				{
					kennfeldTeillast[i - 32] = 0;
				}
			}

			return 0;

		}//kennfeldLesen()

        //##############################################################
        public int softwareVersionAuslesen()
        {
            string data = "";

            if (USB.Open() == 0)
			{
                USB.Send(":V");
				// When the open fails, softwareversion falls back to 2 and the method returns -1.
				// A short reply also sets 2 but returns 0.
				data = USB.Read(4);
			}
			else
			{
				USB.Close();
				softwareversion = 2;
				return -1;
			}

			USB.Close();

            if (data.Length != 4)
			{
				softwareversion = 2;
			}
			else
			{
				softwareversion = Convert.ToUInt32(data, 16);
			}

			return 0;
		}//softwareVersionAuslesen()

        //##############################################################
        public int einstellungenSchreiben()
        {
            string data = "";
            byte zuendOutBits = 0;

            if(zuendOut1)
			{
				// Bits 0x01, 0x02 and 0x04 stand for zuendOut1 to zuendOut3, the same masks
				// einstellungenAuslesen tests.
				zuendOutBits |= 0x01;
			}
            if (zuendOut2)
            {
                zuendOutBits |= 0x02;
            }
			if (zuendOut3)
			{
				zuendOutBits |= 0x04;
			}

            // The fields total 40 hex characters, matching the 40-character reply of
            // einstellungenAuslesen. Widths stay fixed only while X2 values fit in 255 and X4
            // values fit in 65535.
            data = ":W" +
                //0 	Inverse Zündung
                zuendOutBits.ToString("X2") +

                //1		Zündtimeout
                zuendTimeout.ToString("X4")		 +

                //2		Max. Nockenwellenzeit einlesen
                maxNockeEin.ToString("X4")		+

                // 3		Anzahl Mehrfachzuendungen
                anzMehrfachZuendungen.ToString("X2")	+

                // 4		Anzahl Mehrfachfunken
                anzMehrfachfunken.ToString("X2")		+
    
                // 5		Funkenverzögerung
                funkenVerzoegerung.ToString("X4")		+
    
                // 6        Ladezeit
                ladeZeit.ToString("X4")				+
    
                // 7        Funkendauer
                funkenZeit.ToString("X4")				+
    
                // 8        Minimale Drehzahl
                uminMin.ToString("X4")				+
    
                //  9       Maximale Drehzahl
                uminMax.ToString("X4")				+
    
                // 10       Dauer für Teillast
                teillast.ToString("X2")				+
    
                // 11       Dauer für Volllast
                volllast.ToString("X2")				+

                // 12       Unterspannung
                unterspannung.ToString("X2");



            if (USB.Open() == 0)
            {
                USB.Send(data);
            }
			else
			{
				USB.Close();
				return -1;
			}

            USB.Close();

            return 0;
        }//einstellungenSchreiben()

        //##############################################################
        public int einstellungenAuslesen()
        {
            string data = "";


            // Opens and closes the device on its own before this method opens it again. Its return
            // value is ignored.
            softwareVersionAuslesen();

            if (USB.Open() == 0)
			{
				USB.Send(":R");
				data = USB.Read(40);
			}

			USB.Close();

			if (data.Length != 40)
			{
				return -1;
			}

			// The string is parsed without a base. The values "00" to "07", the only ones the
			// write side produces, read the same in decimal and in hex.
			byte zuendOutBits = Convert.ToByte(data.Substring(0, 2));

            if((zuendOutBits&0x01) != 0)
            {
                zuendOut1 = true;
            }
			else
			{
				zuendOut1 = false;
			}

            if ((zuendOutBits & 0x02) != 0)
            {
                zuendOut2 = true;
            }
            else
			{
				zuendOut2 = false;
			}

            if ((zuendOutBits & 0x04) != 0)
            {
                zuendOut3 = true;
            }
			else
			{
				zuendOut3 = false;
			}

            // The offsets follow the layout written by einstellungenSchreiben. Each UInt16 is
            // widened into its uint field.
            zuendTimeout		= Convert.ToUInt16(data.Substring(2, 4),16);
			maxNockeEin			= Convert.ToUInt16(data.Substring(6, 4),16);
			anzMehrfachZuendungen = Convert.ToUInt16(data.Substring(10, 2),16);
			anzMehrfachfunken	= Convert.ToUInt16(data.Substring(12, 2),16);
			funkenVerzoegerung	= Convert.ToUInt16(data.Substring(14, 4),16);
			ladeZeit			= Convert.ToUInt16(data.Substring(18, 4),16);
			funkenZeit			= Convert.ToUInt16(data.Substring(22, 4),16);
			uminMin				= Convert.ToUInt16(data.Substring(26, 4),16);
			uminMax				= Convert.ToUInt16(data.Substring(30, 4),16);
			teillast			= Convert.ToUInt16(data.Substring(34, 2),16);
			volllast			= Convert.ToUInt16(data.Substring(36, 2),16);
			unterspannung		= Convert.ToUInt16(data.Substring(38, 2),16);


            return 0;
        }

        //##############################################################
        public int RangeCheck( ref string werte ,int max, int min)
        {
			// Parses werte as decimal and tests max before min. An out-of-range value is replaced
			// by the bound and 1 is returned. For example, "9000" with max 8000 becomes "8000".
			// Text that is not a number makes Convert.ToInt32 throw.
			if(Convert.ToInt32(werte,10)>max)
			{
				werte = string.Format("{0:D}",max);
				return 1;
			}
			else if(Convert.ToInt32(werte,10)<min)
			{
				werte = string.Format("{0:D}",min);
				return 1;
			}

			return 0;

        }//RangeCheck()

	}
}
