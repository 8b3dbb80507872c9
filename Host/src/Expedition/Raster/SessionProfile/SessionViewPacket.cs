/*
 * Turns an accepted VIEW2 command into view-control JSON for the map window, then checks that the
 * window's VIEWRESULT2 reply is for that same sequence.
 */
using System;
using System.Globalization;

namespace Expedition.Raster.SessionProfile {
	internal static class SessionViewPacket {
		internal static String Write(Expedition.PlayerWire.PlayerCommand command,String catalogue){
			if(command==null||!command.IsView||!Expedition.PlayerWire.LauncherWire.Sha(catalogue)) throw new Expedition.PlayerWire.LauncherWireError();
			if(command.Action!="overview"&&command.Action!="restore-follow"&&command.Action!="follow-zoom"&&!Expedition.PlayerWire.LauncherWire.IsRouteAction(command.Action)&&!Expedition.PlayerWire.LauncherWire.IsLanguageAction(command.Action)) throw new Expedition.PlayerWire.LauncherWireError();
			// A follow-zoom must carry a Zoom step, and every other action must carry zero
			// density.
			if(command.Action=="follow-zoom"?!Expedition.PlayerWire.LauncherWire.Zoom(command.PixelsPerMetre):command.PixelsPerMetre!=0d) throw new Expedition.PlayerWire.LauncherWireError();
			// Only follow-zoom gets a pixelsPerMetre argument, written in round-trip form; other
			// actions send an empty object.
			string args=command.Action=="follow-zoom"?("{\"pixelsPerMetre\":"+command.PixelsPerMetre.ToString("R",CultureInfo.InvariantCulture)+"}"):"{}";
			return "{\"protocol\":1,\"type\":\"view-control\",\"sequence\":"+command.Sequence.ToString(CultureInfo.InvariantCulture)+",\"unixMs\":"+command.CapturedUnixMs.ToString("R",CultureInfo.InvariantCulture)+",\"manifestSha256\":\""+catalogue+"\",\"action\":\""+command.Action+"\",\"args\":"+args+"}";
		}
		/// <summary>
		/// The sequence must lie between 0 and Int32.MaxValue.
		/// </summary>
		internal static String Result(long sequence,bool applied){ if(sequence<0L||sequence>2147483647L) throw new Expedition.PlayerWire.LauncherWireError(); return "VIEWRESULT2 "+sequence.ToString(CultureInfo.InvariantCulture)+" "+(applied?"applied":"unavailable"); }
		// True applied, false exact unavailable result; anything else breaks the host link.
		internal static bool AcceptResult(String line,long expected){ if(line==Result(expected,true)) return true; if(line==Result(expected,false)) return false; throw new Expedition.PlayerWire.LauncherWireError(); }
	}
}
