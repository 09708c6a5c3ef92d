using System;

using FTD2XX_NET;

namespace AppLib.Lib.Comm
{
	/// <summary>Výjimka pro chybové stavy FTDI ovladače</summary>
	public class FtdiException : Exception
	{
		/// <summary>
		/// Message text is built from the driver status name, with optional caller text placed
		/// before it.
		/// </summary>
		private static string StateText(FTDI.FT_STATUS state)
		{
			return "FTDI exception :" + state.ToString();
		}

		private FtdiException(FTDI.FT_STATUS state) : base(StateText(state))
		{
		}

		private FtdiException(FTDI.FT_STATUS state, string text) : base(text + " " + StateText(state))
		{
		}

		/// <summary>Vyhodí výjimku, pokud stav není FT_OK</summary>
		public static void StateTest(FTDI.FT_STATUS state)
		{
			if (state != FTDI.FT_STATUS.FT_OK) throw new FtdiException(state);
		}

		/// <summary>Vyhodí výjimku s doplňujícím textem, pokud stav není FT_OK</summary>
		public static void StateTest(FTDI.FT_STATUS state, string text)
		{
			if (state != FTDI.FT_STATUS.FT_OK) throw new FtdiException(state, text);
		}
	}
}
