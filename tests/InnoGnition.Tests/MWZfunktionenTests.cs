/*
 * Tests MWZfunktionen against the FTDI class in FTD2XX_NET, which treats each subfolder of the
 * folder named by FTD2XX_DEVICES as an adapter. Each test makes a fresh temp folder and places
 * reply files in the unit subfolder. It then checks the values, the frames logged in "sent", and
 * the error codes. Because a ":W" or ":K" payload is stored under the name the matching read
 * answers from, a second instance can read back what the first one wrote.
 */
using System;
using System.IO;
using MWZ;
using Xunit;

namespace InnoGnition.Tests
{
	/// <summary>
	/// Each test makes its own unit folder for the FTD2XX_NET stand-in. The tests share the
	/// variable FTD2XX_DEVICES, so they stay in this one class, which xunit runs serially.
	/// </summary>
	public class MWZfunktionenTests : IDisposable
	{
		/// <summary>
		/// xunit makes a new instance for every test, so each test gets its own random folder.
		/// </summary>
		string ordner = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		string einheit;

		public MWZfunktionenTests()
		{
			// The unit folder is created only on demand, so a test can also run with no adapter
			// folder at all.
			einheit = Path.Combine(ordner, "MWZ");
			Directory.CreateDirectory(ordner);
			Environment.SetEnvironmentVariable("FTD2XX_DEVICES", ordner);
		}

		public void Dispose()
		{
			Directory.Delete(ordner, true);
		}

		void Datei(string name, string inhalt)
		{
			Directory.CreateDirectory(einheit);
			File.WriteAllText(Path.Combine(einheit, name), inhalt);
		}

		string[] Gesendet()
		{
			return File.ReadAllLines(Path.Combine(einheit, "sent"));
		}

		//##############################################################
		[Fact]
		public void VersionWirdGelesenUndFaelltOhneAntwortAufZweiZurueck()
		{
			MWZfunktionen mwz = new MWZfunktionen();
			// Write trims the reply, so the trailing newline does not reach MWZfunktionen.
			Datei("V", "0003\n");

			Assert.Equal(0, mwz.softwareVersionAuslesen());
			Assert.Equal(3u, mwz.softwareversion);

			File.Delete(Path.Combine(einheit, "V"));
			// With no V file the reply is empty, and the version is expected to be 2 afterwards.
			mwz.softwareVersionAuslesen();
			Assert.Equal(2u, mwz.softwareversion);
		}

		//##############################################################
		[Fact]
		public void TelemetrieWirdUmgerechnet()
		{
			MWZfunktionen mwz = new MWZfunktionen();
			Datei("T", "138880008D80");

			Assert.Equal(0, mwz.telemetriedatenAuslesen(ref mwz.umin, ref mwz.winkel, ref mwz.uin, ref mwz.druck));
			Assert.Equal(12000, mwz.umin);
			Assert.Equal(90, (double)mwz.winkel, 1);
			Assert.Equal(11.9, (double)mwz.uin, 1);
			Assert.Equal(-250, mwz.druck);
			Assert.Equal(":T", Gesendet()[0]);
		}

		//##############################################################
		[Fact]
		public void EinstellungenKommenNachDemSchreibenZurueck()
		{
			MWZfunktionen mwz = new MWZfunktionen();
			// With no unit folder yet, the write returns -1.
			Assert.Equal(-1, mwz.einstellungenSchreiben());
			Directory.CreateDirectory(einheit);
			mwz.zuendOut1 = false;
			// zuendOut2 is left as constructed and is expected back as true.
			mwz.zuendOut3 = true;
			mwz.zuendTimeout = 65535;
			mwz.maxNockeEin = 1234;
			mwz.anzMehrfachZuendungen = 255;
			mwz.anzMehrfachfunken = 7;
			mwz.funkenVerzoegerung = 4321;
			mwz.ladeZeit = 2500;
			mwz.funkenZeit = 1500;
			mwz.uminMin = 300;
			mwz.uminMax = 9000;
			mwz.teillast = 20;
			mwz.volllast = 80;
			mwz.unterspannung = 100;

			// The W payload is stored as file R, which answers the read sent by the second
			// instance.
			Assert.Equal(0, mwz.einstellungenSchreiben());
			MWZfunktionen gelesen = new MWZfunktionen();
			Assert.Equal(0, gelesen.einstellungenAuslesen());

			Assert.Equal(new object[] { false, true, true, 65535u, 1234u, 255u, 7u, 4321u, 2500u, 1500u, 300u, 9000u, 20u, 80u, 100u },
				new object[] { gelesen.zuendOut1, gelesen.zuendOut2, gelesen.zuendOut3, gelesen.zuendTimeout, gelesen.maxNockeEin,
					gelesen.anzMehrfachZuendungen, gelesen.anzMehrfachfunken, gelesen.funkenVerzoegerung, gelesen.ladeZeit,
					gelesen.funkenZeit, gelesen.uminMin, gelesen.uminMax, gelesen.teillast, gelesen.volllast, gelesen.unterspannung });
			// The frame is ":W" followed by 40 uppercase hex digits.
			Assert.Matches("^:W[0-9A-F]{40}$", Gesendet()[0]);
		}

		//##############################################################
		[Fact]
		public void KennfeldKommtNachDemSchreibenZurueck()
		{
			MWZfunktionen mwz = new MWZfunktionen();
			Directory.CreateDirectory(einheit);
			for (int i = 0; i < 16; i++)
			{
				mwz.stuetzstellen[i] = 600 + i * 937;
				mwz.kennfeld[i] = i * 12;
				mwz.kennfeldTeillast[i] = 179 - i * 11;
			}
			// The 20000 written here comes back as 14648, so the array comparison first puts that
			// value into the source.
			mwz.stuetzstellen[15] = 20000;

			Assert.Equal(0, mwz.kennfeldSchreiben());
			MWZfunktionen gelesen = new MWZfunktionen();
			Assert.Equal(0, gelesen.kennfeldLesen());

			// The frame is ":K" plus 192 payload characters.
			Assert.Equal(194, Gesendet()[0].Length);
			Assert.Equal(14648, gelesen.stuetzstellen[15]);
			mwz.stuetzstellen[15] = 14648;
			Assert.Equal(mwz.stuetzstellen, gelesen.stuetzstellen);
			Assert.Equal(mwz.kennfeld, gelesen.kennfeld);
			Assert.Equal(mwz.kennfeldTeillast, gelesen.kennfeldTeillast);
		}

		//##############################################################
		[Fact]
		public void DebugstopWirdGesendet()
		{
			Directory.CreateDirectory(einheit);
			new MWZfunktionen().debugstop();

			// ^1 takes the last line of "sent".
			Assert.Equal(":!", Gesendet()[^1]);
		}

		//##############################################################
		[Fact]
		public void RangeCheckBegrenztAufMinUndMax()
		{
			MWZfunktionen mwz = new MWZfunktionen();
			string wert = "300";
			// RangeCheck returns 1 and rewrites the string when clamped on either side, and
			// returns 0 when the value is left as it was.
			Assert.Equal(1, mwz.RangeCheck(ref wert, 255, 0));
			Assert.Equal("255", wert);

			wert = "-5";
			Assert.Equal(1, mwz.RangeCheck(ref wert, 255, 0));
			Assert.Equal("0", wert);

			wert = "17";
			Assert.Equal(0, mwz.RangeCheck(ref wert, 255, 0));
			Assert.Equal("17", wert);
		}

		//##############################################################
		[Fact]
		public void OhneAdapterOderMitFremdemAdapterBleibtTelemetrie()
		{
			MWZfunktionen mwz = new MWZfunktionen();
			mwz.umin = 777;

			// With no adapter the call gives -2, and with only a differently named adapter it
			// gives -3. Both times umin keeps 777 and winkel keeps 0.1.
			Assert.Equal(-2, mwz.telemetriedatenAuslesen(ref mwz.umin, ref mwz.winkel, ref mwz.uin, ref mwz.druck));
			Directory.CreateDirectory(Path.Combine(ordner, "Anderer"));
			Assert.Equal(-3, mwz.telemetriedatenAuslesen(ref mwz.umin, ref mwz.winkel, ref mwz.uin, ref mwz.druck));
			Assert.Equal(777, mwz.umin);
			Assert.Equal(0.1M, mwz.winkel);
		}

		//##############################################################
		[Fact]
		public void OhneAntwortBleibenKennfeldUndEinstellungen()
		{
			MWZfunktionen mwz = new MWZfunktionen();
			Directory.CreateDirectory(einheit);

			// The unit is there but has no L or R reply, so both reads return -1 and the
			// constructed values stay.
			Assert.Equal(-1, mwz.kennfeldLesen());
			Assert.Equal(1000, mwz.stuetzstellen[0]);
			Assert.Equal(30, mwz.kennfeld[15]);

			Assert.Equal(-1, mwz.einstellungenAuslesen());
			Assert.Equal(2344u, mwz.zuendTimeout);
			Assert.True(mwz.zuendOut1);
		}
	}
}
