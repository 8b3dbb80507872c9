/*
 * Defines the line protocol between launcher and player: HELLO2 and BEGIN2 handshake lines,
 * CONTROL2 and VIEW2 commands, STATUS2 reports and VIEWACK2 replies. Each line is a fixed number
 * of space-separated, printable-ASCII fields bound to one run id. Every writer builds its line and
 * then runs the matching parser on it, so it never returns a line its own parser would refuse. Any
 * failed check throws LauncherWireError with one fixed message. PlayerCommandGate runs after
 * ParseCommand and enforces ordering, freshness, view rate and a total command count.
 */
using System;
using System.Globalization;

namespace Expedition.PlayerWire {
	/// <summary>
	/// Every protocol fault has the same message, whichever check failed.
	/// </summary>
	internal sealed class LauncherWireError : Exception { internal LauncherWireError() : base("player-channel-protocol") {} }
	internal sealed class PlayerCommand { internal readonly long Sequence; internal readonly String Action; internal readonly double CapturedUnixMs; internal readonly double PixelsPerMetre; internal readonly bool IsView; internal PlayerCommand(long seq,String action,double captured,bool view,double density){Sequence=seq;Action=action;CapturedUnixMs=captured;IsView=view;PixelsPerMetre=density;} }
	internal sealed class PlayerStatus { internal readonly long EventSequence,AcknowledgedSequence; internal readonly String State,ErrorCode; internal readonly int RemainingMs; internal PlayerStatus(long seq,String state,long ack,int remaining,String error){EventSequence=seq;State=state;AcknowledgedSequence=ack;RemainingMs=remaining;ErrorCode=error;} }
	internal sealed class PlayerViewAck { internal readonly long Sequence; internal readonly bool Applied; internal readonly int RemainingMs; internal PlayerViewAck(long seq,bool applied,int remaining){Sequence=seq;Applied=applied;RemainingMs=remaining;} }
	internal static class LauncherWire {
		internal const int MaximumLineBytes=512, MaximumCommandBytes=255;
		internal const int OrdinaryLimitMs=7200000;
		internal const String Profile="ordinary-2h";
		private static readonly CultureInfo C=CultureInfo.InvariantCulture;
		private static void Need(bool ok){ if(!ok) throw new LauncherWireError(); }
		// Launcher integers are strict tokens, not numbers Double.TryParse would help
		// decide: NaN/Infinity, sign, hex and exponent prose are never valid here.
		internal static bool Finite(double value){ return !Double.IsNaN(value)&&!Double.IsInfinity(value); }
		/// <summary>
		/// The same shape as the run-id pattern in SessionControlPacket: a lowercase letter or
		/// digit first, then lowercase letters, digits or hyphens, 49 characters at most.
		/// </summary>
		internal static bool RunId(String value){ if(String.IsNullOrEmpty(value)||value.Length>49||!AlphaNum(value[0])) return false; foreach(char c in value) if(!AlphaNum(c)&&c!='-') return false; return true; }
		private static bool AlphaNum(char c){ return (c>='a'&&c<='z')||(c>='0'&&c<='9'); }
		/// <summary>
		/// The name must be exactly the prefix plus 32 lowercase hex digits; uppercase hex is
		/// refused here, unlike in Sha.
		/// </summary>
		internal static bool PipeName(String value){ if(value==null||value.Length!="eid-player-".Length+32||!value.StartsWith("eid-player-",StringComparison.Ordinal)) return false; for(int i="eid-player-".Length;i<value.Length;i++) if((value[i]<'0'||value[i]>'9')&&(value[i]<'a'||value[i]>'f')) return false; return true; }
		/// <summary>
		/// Hex of either case is accepted; Hello sends the value uppercased, and AcceptHello
		/// compares ignoring case.
		/// </summary>
		internal static bool Sha(String value){ if(value==null||value.Length!=64) return false; foreach(char c in value) if((c<'0'||c>'9')&&(c<'a'||c>'f')&&(c<'A'||c>'F')) return false; return true; }
		/// <summary>
		/// Splitting on single spaces turns a doubled, leading or trailing space into an empty
		/// field, which is refused.
		/// </summary>
		private static String[] Fields(String line,int length,int max){ Need(line!=null&&line.Length>0&&line.Length<=max); foreach(char c in line) Need(c>=' '&&c<='~'); String[] f=line.Split(' '); Need(f.Length==length); foreach(String value in f) Need(value.Length>0); return f; }
		/// <summary>
		/// The minusOne flag admits the literal -1, which STATUS2 requires in the preparing,
		/// prepared and running states; otherwise only canonical digits from 0 to Int32.MaxValue
		/// pass.
		/// </summary>
		private static long Sequence(String text,bool minusOne){ if(minusOne&&text=="-1") return -1L; long value; Need(Int64.TryParse(text,NumberStyles.None,C,out value)&&value>=0L&&value<=2147483647L&&value.ToString(C)==text); return value; }
		private static double Number(String text){ double value; Need(Double.TryParse(text,NumberStyles.Float,C,out value)&&Finite(value)&&value>=0d&&value<=253402300800000d); return value; }
		/// <summary>
		/// Captured 1000 passes with now 1400 but fails with now 1600, because it must be no later
		/// than now and at most 500 ms before it.
		/// </summary>
		internal static void Fresh(double captured,double now){ Need(Finite(captured)&&Finite(now)&&captured>=0d&&now>=0d&&captured<=now&&now-captured<=500d); }
		internal static bool Zoom(double value){ return value==0.5d||value==1d||value==2d||value==4d||value==8d||value==16d; }
		internal static bool IsLanguageAction(String action){ return action=="language-en"||action=="language-zh"; }
		internal static bool IsRouteAction(String action){ return action=="route-auto"||action=="route-four-maidens"||action=="route-library"||action=="route-library-center"||action=="route-abbey"||action=="route-masonry-rope"||action=="route-library-crack"; }
		internal static bool Error(String value){ return value=="source-settings-invalid"||value=="source-settings-required"||value=="source-layout-unsupported"||value=="package-location-invalid"||value=="path-depth-exceeded"||value=="reparse-path-refused"||value=="game-files-missing"||value=="access-unavailable"||value=="resource-limit"||value=="game-not-running"||value=="game-version-unsupported"||value=="selected-game-mismatch"||value=="game-session-ended"||value=="map-window-stopped"||value=="assistant-stopped"||value=="session-time-ended"||value=="user-stopped"||value=="control-unavailable"||value=="package-unavailable"; }
		private static bool State(String value){ return value=="preparing"||value=="prepared"||value=="running"||value=="pause-pending"||value=="paused"||value=="resume-pending"||value=="running-awaiting-pose"||value=="stop-pending"||value=="stopping"||value=="stopped"||value=="failed"; }
		internal static String Hello(String run,String manifestSha){ Need(RunId(run)&&Sha(manifestSha)); return "HELLO2 "+run+" "+Profile+" "+manifestSha.ToUpperInvariant(); }
		internal static void AcceptHello(String line,String run,String manifestSha){ Need(RunId(run)&&Sha(manifestSha)); String[] f=Fields(line,4,MaximumCommandBytes); Need(f[0]=="HELLO2"&&f[1]==run&&f[2]==Profile&&Sha(f[3])&&String.Equals(f[3],manifestSha,StringComparison.OrdinalIgnoreCase)); }
		internal static String Begin(String run){ Need(RunId(run)); return "BEGIN2 "+run; }
		internal static void AcceptBegin(String line,String run){ Need(RunId(run)); String[] f=Fields(line,2,MaximumCommandBytes); Need(f[0]=="BEGIN2"&&f[1]==run); }
		internal static PlayerCommand ParseCommand(String line,String run){
			// The VIEW2 prefix selects six fields instead of five; any other line is read as a
			// five-field CONTROL2 line.
			Need(RunId(run)&&line!=null); bool view=line.StartsWith("VIEW2 ",StringComparison.Ordinal); String[] f=Fields(line,view?6:5,MaximumCommandBytes); Need(f[0]==(view?"VIEW2":"CONTROL2")&&f[1]==run);
			long seq=Sequence(f[2],false); String action=f[3]; double density=0d, captured=Number(f[view?5:4]);
			// Only follow-zoom carries a density, which must be one of the Zoom steps; every other
			// view action must send "-" in that field. The capture time is the last field in both
			// forms.
			if(view){ Need(action=="overview"||action=="restore-follow"||action=="follow-zoom"||IsRouteAction(action)||IsLanguageAction(action)); if(action=="follow-zoom"){ density=Number(f[4]); Need(Zoom(density)); } else Need(f[4]=="-"); }
			else Need(action=="pause"||action=="resume"||action=="stop");
			return new PlayerCommand(seq,action,captured,view,density);
		}
		/// <summary>
		/// Density and capture use the round-trip format so the parser reads back the same values;
		/// a follow-zoom at 2 with sequence 7 and capture 1000 for run "run" gives "VIEW2 run 7
		/// follow-zoom 2 1000".
		/// </summary>
		internal static String Command(String run,long sequence,String action,double captured,bool view=false,double density=0d){ String line=(view?"VIEW2 ":"CONTROL2 ")+run+" "+sequence.ToString(C)+" "+action+" "+(view?((action=="follow-zoom")?density.ToString("R",C):"-")+" ":"")+captured.ToString("R",C); ParseCommand(line,run); return line; }
		internal static PlayerStatus ParseStatus(String line,String run){ Need(RunId(run));
			// A failed state must name an error, and preparing, prepared and running must carry
			// ack -1. The pending, paused, awaiting-pose and stopping states need a real ack,
			// while stopped and failed accept either. Remaining time is capped at the two-hour
			// limit.
			String[] f=Fields(line,7,MaximumLineBytes); Need(f[0]=="STATUS2"&&f[1]==run&&State(f[3])); long seq=Sequence(f[2],false), ack=Sequence(f[4],true), remaining=Sequence(f[5],false); Need(remaining<=OrdinaryLimitMs); String error=f[6]=="-"?null:f[6]; Need(error==null||Error(error)); Need(f[3]!="failed"||error!=null); if(f[3]=="preparing"||f[3]=="prepared"||f[3]=="running") Need(ack==-1L); if(f[3]=="pause-pending"||f[3]=="paused"||f[3]=="resume-pending"||f[3]=="running-awaiting-pose"||f[3]=="stop-pending"||f[3]=="stopping") Need(ack>=0L); return new PlayerStatus(seq,f[3],ack,(int)remaining,error); }
		internal static String Status(String run,long eventSequence,String state,long ack,int remaining,String error=null){ String line="STATUS2 "+run+" "+eventSequence.ToString(C)+" "+state+" "+ack.ToString(C)+" "+remaining.ToString(C)+" "+(error??"-"); ParseStatus(line,run); return line; }
		internal static String ViewAck(String run,long sequence,bool applied,int remaining){ String line="VIEWACK2 "+run+" "+sequence.ToString(C)+" "+(applied?"applied":"unavailable")+" "+remaining.ToString(C); ParseViewAck(line,run); return line; }
		/// <summary>
		/// Remaining time is capped at two hours, as in STATUS2.
		/// </summary>
		internal static PlayerViewAck ParseViewAck(String line,String run){ Need(RunId(run)); String[] f=Fields(line,5,MaximumCommandBytes); Need(f[0]=="VIEWACK2"&&f[1]==run&&(f[3]=="applied"||f[3]=="unavailable")); long remaining=Sequence(f[4],false); Need(remaining<=OrdinaryLimitMs); return new PlayerViewAck(Sequence(f[2],false),f[3]=="applied",(int)remaining); }
	}
	// Per-stream strict monotonic, echo- and light-rate limiter.
	// Every valid command has a distinct sequence; zero tolerance for repeated or stale input.
	internal sealed class PlayerCommandGate {
		private long sessionSequence=-1L, viewSequence=-1L;
		internal int Accepted{ get { return accepted; } }
		private double lastTime=-1d,lastViewCaptured=-1d; private int accepted;
		internal PlayerCommand Accept(String line,String run,double nowUnix,double monotonic,bool exactOwnedPeer){
			PlayerCommand command=LauncherWire.ParseCommand(line,run);
			// The line is parsed before the peer and clock checks; after 72000 accepted commands,
			// every further command is refused.
			if(!exactOwnedPeer||!LauncherWire.Finite(monotonic)||monotonic<0d||monotonic<lastTime||accepted>=72000) throw new LauncherWireError();
			LauncherWire.Fresh(command.CapturedUnixMs,nowUnix);
			// A view must be captured at least 100 ms after the previous accepted view, so
			// captures at 1000 and then 1080 refuse the second.
			if(command.IsView){ if(command.Sequence<=viewSequence||(lastViewCaptured>=0d&&command.CapturedUnixMs-lastViewCaptured<100d)) throw new LauncherWireError(); }
			else if(command.Sequence<=sessionSequence) throw new LauncherWireError();
			// Sequences and times update only after every check passes, so a refused line leaves
			// the gate unchanged.
			if(command.IsView){ viewSequence=command.Sequence; lastViewCaptured=command.CapturedUnixMs; } else sessionSequence=command.Sequence;
			lastTime=monotonic; accepted++; return command;
		}
	}
}
