/*
 * Builds the Android edit text for the ImageEntry control. It draws the control's named drawable
 * on the start or end side, scaled to twice the declared size, and sets a gray hint, black text
 * and a black underline tint. On every focus change the tint is reset from the app's current
 * theme: gray in dark and black otherwise. Init runs during view creation and appends a mapping to
 * the shared EntryHandler mapper, which sets black text on any Entry it maps.
 */
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Microsoft.Maui.Handlers;
using AColor = Android.Graphics.Color;

namespace GarreZo.Platforms.Android.Handlers
{
    using AndroidX.AppCompat.Widget;


    public class ImageEntryHandler : EntryHandler
    {
        /// <summary>
        /// The cast requires VirtualView to be an ImageEntry.
        /// </summary>
        GarreZo.Controls.ImageEntry Element => (GarreZo.Controls.ImageEntry)VirtualView;

        protected override AppCompatEditText CreatePlatformView()
        {
            AppCompatEditText nativeEntry = new AppCompatEditText(Context);
            Init();
            // Without an image name no drawable is set, and an alignment other than Left or Right
            // also leaves none.
            if (!string.IsNullOrEmpty(Element.Image))
            {
                switch (Element.ImageAlignment)
                {
                    case Controls.ImageAlignment.Left:
                        // The relative variant takes start, top, end, bottom, so "Left" becomes
                        // the right side in right-to-left layouts.
                        nativeEntry.SetCompoundDrawablesRelativeWithIntrinsicBounds(GetDrawable(Element.Image), null, null, null);
                        break;

                    case Controls.ImageAlignment.Right:
                        nativeEntry.SetCompoundDrawablesRelativeWithIntrinsicBounds(null, null, GetDrawable(Element.Image), null);
                        break;
                }
            }
            nativeEntry.CompoundDrawablePadding = 25; // Changes the spacing between Text and Image Drawable
            nativeEntry.SetHintTextColor(global::Android.Graphics.Color.Gray);
            nativeEntry.SetTextColor(global::Android.Graphics.Color.Black);
            nativeEntry.BackgroundTintList = global::Android.Content.Res.ColorStateList.ValueOf(global::Android.Graphics.Color.Black);
            // The tint depends on the theme at the moment focus changes, not at creation, so a
            // theme switch shows up on the next focus change.
            nativeEntry.FocusChange += (object sender, global::Android.Views.View.FocusChangeEventArgs args) =>
            {
                if (Microsoft.Maui.Controls.Application.Current.RequestedTheme == AppTheme.Dark)
                {
                    nativeEntry.BackgroundTintList = global::Android.Content.Res.ColorStateList.ValueOf(AColor.Gray);
                }
                else
                {
                    nativeEntry.BackgroundTintList = global::Android.Content.Res.ColorStateList.ValueOf(AColor.Black);
                }
            };

            return nativeEntry;
        }

        public static void Init()
        {
            EntryHandler.Mapper.AppendToMapping("ForceBlackText", (handler, view) =>
            {
                var native = handler.PlatformView as AppCompatEditText;
                native?.SetTextColor(AColor.Black);
            });
        }

        private BitmapDrawable GetDrawable(string imageEntryImage)
        {
            // The resource is looked up by name in this package; GetIdentifier returns 0 when no
            // drawable has that name.
            var drawableId = this.Context.Resources.GetIdentifier(imageEntryImage, "drawable", Context.PackageName);
            var androidDrawable = AndroidX.Core.Content.ContextCompat.GetDrawable(Context, drawableId);

            // Only bitmap resources pass this cast; other drawable types fail it.
            Bitmap originalbitmap = ((BitmapDrawable)androidDrawable).Bitmap;
            // ImageWidth 20 and ImageHeight 15 give a 40×30 bitmap, scaled with filtering.
            return new BitmapDrawable(Context.Resources, Bitmap.CreateScaledBitmap(originalbitmap, Element.ImageWidth * 2, Element.ImageHeight * 2, true));
        }
    }
}
