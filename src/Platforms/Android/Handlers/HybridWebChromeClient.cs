/*
 * Serves page permission prompts and file uploads for the Android WebView. A page's permission
 * request is shown in a non-cancelable dialog on the UI thread, which grants exactly the requested
 * resources or denies them. When a page opens a file input, its callback is stored in
 * MainActivity._uploadMessage and a dialog offers to take or pick a photo. The chosen photo is
 * copied into the cache directory and its file URI goes to the callback; cancelling the dialog
 * sends null instead. The upload path reads _mainActivity, so the context must be a MainActivity
 * there and at least an Activity for permissions.
 */
using Android.Content;
using Android.Webkit;
using Android.App;
using Android;
using Android.Content.PM;
using Android.Graphics;
using Android.Widget;
using Uri = Android.Net.Uri;
using Environment = Android.OS.Environment;
using File = Java.IO.File;
using Path = System.IO.Path;
using Stream = System.IO.Stream;
using Trace = System.Diagnostics.Trace;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Media;


namespace GarreZo.Platforms.Android.Handlers
{
    internal class HybridWebChromeClient : WebChromeClient, IDialogInterfaceOnCancelListener
    {
        Context _context;

        private MainActivity _mainActivity;
        public HybridWebChromeClient(Context context)
        {
            this._context = context;
            // Stays null when the context is not a MainActivity; OnShowFileChooser and OnCancel
            // both read it.
            _mainActivity = context as MainActivity;
        }

        public override void OnPermissionRequest(PermissionRequest request)
        {
            ((Activity)_context).RunOnUiThread(() =>
            {
                var resources = request.GetResources();
                // With nothing requested there is nothing to grant, so the request is denied at
                // once instead of staying pending.
                if (resources == null || resources.Length == 0)
                {
                    request.Deny();
                    return;
                }

                // SetCancelable(false) forces a choice, so every request ends in exactly one Grant
                // or Deny.
                new global::Android.App.AlertDialog.Builder(_context)
                    .SetTitle("Permission request")
                    .SetMessage($"{request.Origin} wants to use: {string.Join(", ", resources)}")
                    .SetPositiveButton("Allow", (s, e) => request.Grant(resources))
                    .SetNegativeButton("Deny", (s, e) => request.Deny())
                    .SetCancelable(false)
                    .Show();

            });
        }

        /// <summary>
        /// The portal asks for a file: the callback is kept until the user takes a photo, picks
        /// one, or cancels the dialog.
        /// </summary>
        public override bool OnShowFileChooser(global::Android.Webkit.WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams)
        {
            // WebView expects one OnReceiveValue call per callback; keeping it lets OnCancel
            // answer it when no photo path runs.
            _mainActivity._uploadMessage = filePathCallback;
            // Declared before assignment so the item and Cancel lambdas capture the variable and
            // see the created dialog.
            AlertDialog dialog = null;
            dialog = new AlertDialog.Builder(_context)
                .SetItems(new[] { Common.Utils.GetText("home.takephoto"), Common.Utils.GetText("home.selectphoto") }, (s, e) =>
                {
                    // Index 0 is the first item, "take photo"; any other index is "select photo".
                    if (e.Which == 0)
                        TakePictureClicked(filePathCallback, dialog);
                    else
                        SelectPictureClicked(filePathCallback, dialog);
                })
                .SetNegativeButton(Common.Utils.GetText("common.cancel"), (s, e) => dialog.Cancel())
                .SetOnCancelListener(this)
                .Create();
            dialog.Show();
            // True tells WebView the app owns the chooser and will answer filePathCallback itself.
            return true;
        }

        /// <summary>
        /// Runs for the Cancel button (dialog.Cancel()), back or outside touch; Dismiss in the
        /// photo handlers does not reach here. Sending null lets the page's file input be used
        /// again.
        /// </summary>
        public void OnCancel(IDialogInterface dialog)
        {
            try
            {
                _mainActivity._uploadMessage.OnReceiveValue(null);
                _mainActivity._uploadMessage = null;
            }
            catch (Exception e)
            {
                Console.WriteLine("OnCancel THREW: " + e.Message);
            }
        }

        /// <summary>
        /// A null photo, the user backing out, gives a null array, which tells WebView no file was
        /// chosen. Otherwise the photo is copied to CacheDirectory under its own name, e.g.
        /// "IMG_1.jpg" becomes CacheDirectory/IMG_1.jpg. File.Create truncates any earlier file
        /// with that name.
        /// </summary>
        private async Task<Uri[]> LoadPhotoAsync(FileResult photo)
        {
            if (photo == null)
            {
                _photoPath = null;
                return null;
            }

            // save the file into local storage
            var newFile = Path.Combine(FileSystem.CacheDirectory, photo.FileName);
            using (var stream = await photo.OpenReadAsync())
            using (var newStream = System.IO.File.Create(newFile))
                await stream.CopyToAsync(newStream);

            _photoPath = newFile;

            Uri uri = Uri.FromFile(new Java.IO.File(_photoPath));
            return new Uri[] { uri };
        }

        /// <summary>
        /// Path of the last copied photo; reset to null when a pick returns nothing.
        /// </summary>
        private string _photoPath;

        /// <summary>
        /// Dismisses the dialog before the camera opens. Any failure still answers the callback
        /// with null, so the page is not left waiting; async void means nothing outside sees the
        /// exception.
        /// </summary>
        async void TakePictureClicked(global::Android.Webkit.IValueCallback filePathCallback, Dialog popupDialog)
        {
            try
            {
                popupDialog.Dismiss();

                FileResult photo = await MediaPicker.CapturePhotoAsync();
                Uri[] uris = await LoadPhotoAsync(photo);

                filePathCallback.OnReceiveValue(uris);
            }
            catch (Exception ex)
            {
                Console.WriteLine("CapturePhotoAsync THREW: " + ex.Message);
                filePathCallback.OnReceiveValue(null);
            }
        }

        /// <summary>
        /// Same flow as TakePictureClicked, but the image comes from the gallery picker.
        /// </summary>
        async void SelectPictureClicked(global::Android.Webkit.IValueCallback filePathCallback, Dialog popupDialog)
        {
            try
            {
                popupDialog.Dismiss();

                FileResult photo = await MediaPicker.PickPhotoAsync();
                Uri[] uris = await LoadPhotoAsync(photo);

                filePathCallback.OnReceiveValue(uris);
            }
            catch (Exception ex)
            {
                Console.WriteLine("PickPhotoAsync THREW: " + ex.Message);
                filePathCallback.OnReceiveValue(null);
            }
        }
    }
}
