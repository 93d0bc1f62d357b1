/*
 * Defines what a world renderer must offer. It draws a scene frame with an overlay from a view
 * point, a screen frame, or a movie picture. It keeps the last picture readable through Picture
 * and Presented. Skin, Over, Members, Scene and Values are set by the caller. Several members have
 * default bodies that do nothing or report nothing, so an implementation only overrides the ones
 * it supports.
 */
namespace QUAVIRA.Host.Common
{
    using QUAVIRA.HostApi;
    using QUAVIRA.Host.Common.Gpu;
    using QUAVIRA.Host.Common.Ui;
    using QUAVIRA.Runner.Assets;
    using QUAVIRA.Runner.Walk;

    internal interface IWalkDrawing : System.IDisposable
    {
        /// <summary>The drawing's own name.</summary>
        string Name { get; }

        /// <summary>
        /// Defaults to false, so a drawing that does not override this reports no debug views.
        /// </summary>
        bool DrawsDebugViews => false;

        /// <summary>Sets the gamma the picture is shown with.</summary>
        void SetGamma(float gamma)
        {
        }

        void DiscardPictures()
        {
        }

        int World(in SceneFrame scene, WalkOverlay overlay, in ViewPoint view, string label, (int X, int Y)? cursor = null, bool pickInView = false);

        void Screen(in ScreenFrame screen, (int X, int Y)? cursor = null);
        void Movie(TextureImage picture);

        (int Width, int Height, byte[] Pixels)? Presented()
        {
            (int Width, int Height, byte[] Pixels) intro = this.Picture;
            // A picture is usable only with a positive width and at least four bytes per pixel;
            // for example, 640 by 480 needs 1,228,800 bytes. The width test comes first, so a
            // zero-width picture never has its array read.
            return intro.Width <= 0 || intro.Pixels.Length < intro.Width * intro.Height * 4 ? null : intro;
        }

        /// <summary>The view the drawing is showing, or null where the drawing keeps none.</summary>
        byte[] ViewPicture(in SceneFrame scene, int width, int height)
        {
            // Drawings that keep no view fall back to null here.
            return null;
        }

        SkinPainter Skin { get; set; }

        System.Action<ICanvas> Over { get; set; }

        IReadOnlyList<MemberPanel> Members { get; set; }
        SceneFrame Scene { get; set; }
        PanelValues Values { get; set; }

        (int X, int Y) ToScreen(int x, int y, (int Width, int Height) window);

        /// <summary>The picture the frame keeps, or width 0 where the drawing keeps no picture.</summary>
        (int Width, int Height, byte[] Pixels) Picture { get; }

        string Counts { get; }

        (int Triangles, double SubmitWaitMs, double FrameWaitMs, long TextureBytes) Costs
        {
            get
            {
                // A drawing that does not measure its costs reports all four values as zero.
                return default;
            }
        }

        bool WaitsForRefresh
        {
            get
            {
                // Without an override, the drawing reports that it does not wait for the refresh.
                return false;
            }
        }
    }
}
