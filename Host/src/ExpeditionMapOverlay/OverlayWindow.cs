/*
 * The map window. Receive takes the host's lines in order: the GO2 grant (answered GRANTED), then
 * raster-state frames (ContextEnvelope.Read, then PresentationState.Accept), view-control (applied
 * and answered VIEWRESULT2), session-state pause or resume (answered STATEACK) and end. A timer
 * ticks the presentation between frames and ends the window once the grant lapses. The paint
 * handler draws the layer the last frame named, the chosen route and the player's marker, either
 * following the player at a zoom or showing the whole frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Windows.Forms;
using Expedition.PlayerWire;
using Expedition.Raster.Context;
using Expedition.Raster.SessionProfile;
using Expedition.Tiles.V2;
using ExpeditionMapHost;
using ExpeditionResourceGuard;

namespace ExpeditionMapOverlay
{
    internal sealed class OverlayWindow : Form
    {
        readonly LayerCatalog catalog;
        readonly PipeStream pipe;
        readonly MapData identity;
        readonly PresentationState state;
        readonly Image[] images = new Image[7];
        readonly Dictionary<string, PointF[]> routes = new Dictionary<string, PointF[]>();
        readonly SessionGrantReceiver receiver = new SessionGrantReceiver();
        readonly Timer timer = new Timer { Interval = 100 };
        SessionGrant grant;
        SessionRenderControl render;
        string layerKey, route;
        bool overview, chinese, paused, done;
        // The launcher confirms zoom index 4 of its six levels, 8 px/m, when a session starts.
        double pixelsPerMetre = 8;
        internal int ExitCode = 1;

        internal OverlayWindow(LayerCatalog value, string folder, PipeStream frames)
        {
            catalog = value; pipe = frames;
            identity = catalog.Identity();
            state = new PresentationState(identity);
            // Each layer's image is pinned to its manifest's source hash and stays open with it.
            for (int index = 0; index < 7; index++)
                images[index] = Image.FromStream(GuardSupport.Pin(Path.Combine(folder, "maps", "display-" + index.ToString("00"), catalog.Maps[index].Image), catalog.Maps[index].SourceSha256));
            // The route lines come from catalogue.json, which the catalogue holds pinned.
            var data = Wire.Object(Wire.Json.DeserializeObject(File.ReadAllText(Path.Combine(folder, "catalogue.json"))));
            foreach (var entry in Wire.Object(Wire.Required(data, "routes")))
                routes[entry.Key] = Array.ConvertAll((object[])entry.Value, p => new PointF(Convert.ToSingle(((object[])p)[0]), Convert.ToSingle(((object[])p)[1])));
            Text = "Map";
            ClientSize = new Size(640, 480);
            DoubleBuffered = true;
            BackColor = Color.Black;
            // While paused no frames come, so only the grant is checked.
            timer.Tick += delegate
            {
                try { if (grant != null) grant.CheckCurrent(); if (!paused) state.Tick(SessionClock.UnixNow(), Monotonic()); Invalidate(); }
                catch { Finish(1); }
            };
            timer.Start();
        }

        static double Monotonic() { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; }

        internal void Finish(int code)
        {
            if (done) return;
            done = true; ExitCode = code; timer.Stop(); Close();
        }

        internal void Receive(string line)
        {
            if (done) return;
            try { if (!Take(line)) Finish(0); }
            catch { Finish(1); }
        }

        /// <summary>
        /// Returns false for end. Any broken line, lapsed grant or refused state message throws.
        /// </summary>
        bool Take(string line)
        {
            if (grant == null)
            {
                grant = receiver.Receive(line, Stopwatch.Frequency, Stopwatch.GetTimestamp, true, true);
                render = new SessionRenderControl(grant);
                GuardSupport.Send(pipe, "GRANTED");
                return true;
            }
            grant.CheckCurrent();
            var o = Wire.Object(Wire.Json.DeserializeObject(line));
            string type = Wire.Text(o, "type", false);
            double now = SessionClock.UnixNow();
            if (type == "raster-state")
            {
                ContextEnvelope envelope = ContextEnvelope.Read(line, CatalogPins.CatalogueSha, catalog.Keys, identity, now);
                state.Accept(envelope.PoseJson, now, Monotonic());
                layerKey = envelope.LayerKey;
            }
            else if (type == "view-control")
            {
                long sequence = Wire.Integer(o, "sequence", 0, int.MaxValue);
                bool applied = Wire.Text(o, "manifestSha256", false) == CatalogPins.CatalogueSha &&
                    Apply(Wire.Text(o, "action", false), Wire.Object(Wire.Required(o, "args")));
                GuardSupport.Send(pipe, SessionViewPacket.Result(sequence, applied));
            }
            else if (type == "session-state")
            {
                long sequence;
                string action = render.Accept(line, now, out sequence);
                paused = action == "pause";
                if (paused) state.Suspend(); else state.Resume();
                GuardSupport.Send(pipe, "STATEACK " + sequence + " " + action);
            }
            else if (type == "end") { state.End(); return false; }
            else throw new FormatException("overlay-message-type");
            Invalidate();
            return true;
        }

        bool Apply(string action, Dictionary<string, object> args)
        {
            if (action == "overview") overview = true;
            else if (action == "restore-follow") overview = false;
            else if (action == "follow-zoom")
            {
                double value = Wire.Number(args, "pixelsPerMetre");
                if (!LauncherWire.Zoom(value)) return false;
                pixelsPerMetre = value; overview = false;
            }
            else if (routes.ContainsKey(action)) route = action;
            else if (LauncherWire.IsLanguageAction(action)) chinese = action == "language-zh";
            else return false;
            return true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TileManifest frame = catalog.Maps[0];
            int layer = Array.IndexOf(catalog.Keys, layerKey);
            // Follow centres the player (or the last reference) at the chosen zoom; overview fits
            // the whole frame.
            Vec3 centre = state.MarkerPosition ?? state.ReferenceCenter;
            bool follow = !overview && centre != null;
            double scale = follow ? pixelsPerMetre : Math.Min(ClientSize.Width / (frame.MaxX - frame.MinX), ClientSize.Height / (frame.MaxZ - frame.MinZ));
            double cx = follow ? centre.x : (frame.MinX + frame.MaxX) / 2, cz = follow ? centre.z : (frame.MinZ + frame.MaxZ) / 2;
            Func<double, double, PointF> at = (x, z) => new PointF((float)(ClientSize.Width / 2 + (x - cx) * scale), (float)(ClientSize.Height / 2 + (z - cz) * scale));
            if (state.Visible && layer >= 0)
            {
                TileManifest map = catalog.Maps[layer];
                PointF corner = at(map.OriginX, map.OriginZ);
                g.DrawImage(images[layer], corner.X, corner.Y, (float)(images[layer].Width * map.MetresPerPixel * scale), (float)(images[layer].Height * map.MetresPerPixel * scale));
            }
            if (state.Visible && route != null)
                using (Pen pen = new Pen(Color.Orange, 3)) g.DrawLines(pen, Array.ConvertAll(routes[route], p => at(p.X, p.Y)));
            if (state.MarkerVisible)
            {
                // A triangle pointing along the player's facing in X/Z.
                PointF p = at(state.MarkerPosition.x, state.MarkerPosition.z);
                double fx = state.MarkerForward.x, fz = state.MarkerForward.z, length = Math.Sqrt(fx * fx + fz * fz);
                if (length > 0) { fx /= length; fz /= length; } else fz = 1;
                g.FillPolygon(Brushes.Yellow, new[] {
                    new PointF((float)(p.X + fx * 14), (float)(p.Y + fz * 14)),
                    new PointF((float)(p.X - fx * 8 - fz * 8), (float)(p.Y - fz * 8 + fx * 8)),
                    new PointF((float)(p.X - fx * 8 + fz * 8), (float)(p.Y - fz * 8 - fx * 8)) });
            }
            string caption = (chinese ? "楼层 " : "Floor ") + (layer >= 0 ? (layer + 1).ToString() : "-") + " · " +
                (!overview ? (chinese ? "跟随 " : "follow ") + pixelsPerMetre + (chinese ? " 像素/米" : " px/m") : (chinese ? "总览" : "overview")) +
                (route != null ? " · " + route : "") + " · " + state.Status;
            g.DrawString(caption, Font, Brushes.White, 8, 8);
        }
    }
}
