/*
 * Runs one job picked by the first argument against the unit through a shared MWZfunktionen and
 * prints the result as name=wert lines on standard output. Error codes, clamping notices and the
 * usage text go to standard error. The exit code is 0 on success and 1 on a device error or a bad
 * call. For einstellungen and kennfeld the full set is read first, so arguments that change only
 * some values leave the rest as the unit reported them when the whole set is written back.
 */
using System;
using System.Globalization;
using MWZ;

namespace InnoGnition
{
	/// <summary>
	/// The start: runs the job that the first argument names on one MWZfunktionen and prints
	/// name=wert lines.
	/// </summary>
	class Program
	{
		/// <summary>
		/// One instance for the whole run, so the read, set and write steps of a job all see the
		/// same fields.
		/// </summary>
		static MWZfunktionen mwz = new MWZfunktionen();

		// The settings in frame order, each with the largest value its width in the frame holds.
		static (string name, int max)[] einstellungen = {
			("zuendOut1", 1), ("zuendOut2", 1), ("zuendOut3", 1), ("zuendTimeout", 65535), ("maxNockeEin", 65535),
			("anzMehrfachZuendungen", 255), ("anzMehrfachfunken", 255), ("funkenVerzoegerung", 65535), ("ladeZeit", 65535),
			("funkenZeit", 65535), ("uminMin", 65535), ("uminMax", 65535), ("teillast", 255), ("volllast", 255), ("unterspannung", 255) };

		//##############################################################
		static int Main(string[] args)
		{
			// With no arguments the switch gets "", which falls to the usage text.
			switch (args.Length > 0 ? args[0] : "")
			{
				case "version":
					if (Fehler(mwz.softwareVersionAuslesen())) return 1;
					Console.WriteLine("softwareversion=" + mwz.softwareversion);
					return 0;

				case "telemetrie":
					// The ref arguments are mwz's own fields, so the results land on the object
					// printed below.
					if (Fehler(mwz.telemetriedatenAuslesen(ref mwz.umin, ref mwz.winkel, ref mwz.uin, ref mwz.druck))) return 1;
					Console.WriteLine("umin=" + mwz.umin);
					// ToString("0.0") uses the current culture, so the decimal separator may be a
					// comma.
					Console.WriteLine("winkel=" + mwz.winkel.ToString("0.0"));
					Console.WriteLine("uin=" + mwz.uin.ToString("0.0"));
					Console.WriteLine("druck=" + mwz.druck);
					return 0;

				case "einstellungen":
					if (Fehler(mwz.einstellungenAuslesen())) return 1;
					if (args.Length > 1)
					{
						// Any bad argument ends the run before einstellungenSchreiben, so nothing
						// is sent.
						if (!EinstellungenSetzen(args)) return Aufruf();
						if (Fehler(mwz.einstellungenSchreiben())) return 1;
					}
					foreach (var einstellung in einstellungen)
					{
						// The field is looked up by its name in the table, so every name there
						// must be a public field of MWZfunktionen. Convert.ToInt32 prints a bool
						// as 0 or 1.
						Console.WriteLine(einstellung.name + "=" + Convert.ToInt32(typeof(MWZfunktionen).GetField(einstellung.name).GetValue(mwz)));
					}
					return 0;

				case "kennfeld":
					if (Fehler(mwz.kennfeldLesen())) return 1;
					if (args.Length > 1)
					{
						if (!KennfeldSetzen(args)) return Aufruf();
						if (Fehler(mwz.kennfeldSchreiben())) return 1;
					}
					for (int i = 0; i < 16; i++)
					{
						Console.WriteLine(i + "=" + mwz.stuetzstellen[i] + "," + mwz.kennfeld[i] + "," + mwz.kennfeldTeillast[i]);
					}
					return 0;

				case "debugstop":
					mwz.debugstop();
					return 0;

				default:
					return Aufruf();
			}
		}//Main()

		//##############################################################
		static bool EinstellungenSetzen(string[] args)
		{
			for (int i = 1; i < args.Length; i++)
			{
				string[] teile = args[i].Split('=');
				int nummer = Array.FindIndex(einstellungen, einstellung => einstellung.name == teile[0]);

				// Length is checked first so teile[1] exists, and nummer before
				// einstellungen[nummer]. With zuendOut1=5 the value is clamped to that entry's
				// max, giving 1.
				if (teile.Length != 2 || nummer < 0 || !Begrenzen(teile[0], ref teile[1], einstellungen[nummer].max, 0))
				{
					return false;
				}

				var feld = typeof(MWZfunktionen).GetField(teile[0]);
				// ChangeType turns the clamped int into the field's own type, for example 1 into
				// true for a bool field.
				feld.SetValue(mwz, Convert.ChangeType(Convert.ToInt32(teile[1]), feld.FieldType));
			}

			return true;
		}//EinstellungenSetzen()

		//##############################################################
		static bool KennfeldSetzen(string[] args)
		{
			for (int i = 1; i < args.Length; i++)
			{
				// punkt=drehzahl,volllast,teillast
				string[] teile = args[i].Split('=', ',');
				int punkt;

				// Splitting on both '=' and ',' turns "3=2500,30,25" into four parts.
				if (teile.Length != 4 || !int.TryParse(teile[0], out punkt) || punkt < 0 || punkt > 15
					|| !Begrenzen(punkt + " drehzahl", ref teile[1], 65535, 0)
					|| !Begrenzen(punkt + " volllast", ref teile[2], 180, 0)
					|| !Begrenzen(punkt + " teillast", ref teile[3], 180, 0))
				{
					return false;
				}

				mwz.stuetzstellen[punkt] = Convert.ToInt32(teile[1]);
				mwz.kennfeld[punkt] = Convert.ToInt32(teile[2]);
				mwz.kennfeldTeillast[punkt] = Convert.ToInt32(teile[3]);
			}

			return true;
		}//KennfeldSetzen()

		//##############################################################
		static bool Begrenzen(string name, ref string wert, int max, int min)
		{
			string eingabe = wert;

			// This only checks that the text is an integer. Values beyond int range are rejected,
			// and RangeCheck does the clamping.
			if (!int.TryParse(wert, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
			{
				return false;
			}

			// A non-zero result means wert was rewritten. For example, "300" with max 255 prints
			// "name: 300 begrenzt auf 255". Clamping still counts as success.
			if (mwz.RangeCheck(ref wert, max, min) != 0)
			{
				Console.Error.WriteLine(name + ": " + eingabe + " begrenzt auf " + wert);
			}

			return true;
		}//Begrenzen()

		//##############################################################
		static bool Fehler(int fehler)
		{
			if (fehler != 0)
			{
				Console.Error.WriteLine("Fehler " + fehler);
			}

			return fehler != 0;
		}//Fehler()

		//##############################################################
		static int Aufruf()
		{
			// Returns 1 so callers can return its result as the exit code.
			Console.Error.WriteLine("Aufruf: InnoGnition version | telemetrie | debugstop");
			Console.Error.WriteLine("        InnoGnition einstellungen [name=wert ...]");
			Console.Error.WriteLine("        InnoGnition kennfeld [punkt=drehzahl,volllast,teillast ...]   (punkt 0..15)");
			return 1;
		}//Aufruf()
	}
}
