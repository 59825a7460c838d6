/*
 * Drives a document-scanning screen that keeps captured page images in Images, with one
 * placeholder entry (Path equal to scanImage) kept last as the add tile. Tapping the placeholder
 * captures or picks a photo, copies it into app data and appends it. Tapping a page selects it,
 * and delete or crop change the selected page and its file on disk. After each change, updateIndex
 * refreshes the selection flags and moves the placeholder back to the end. GenerateDocument writes
 * every non-placeholder image, scaled down, as one page of a PDF at Utils.PDF_PATH.
 */
using GarreZo.Common;
using GarreZo.Models;
using ImageCropper.Maui;
using System.Collections.ObjectModel;
using SkiaSharp;

namespace GarreZo.ViewModels
{
    public class DocScanViewModel : BaseViewModel
    {
        /// <summary>
        /// Host page on which the cropper is shown in OnEditTapped.
        /// </summary>
        private Page page;
        /// <summary>
        /// Ordered pages plus the trailing placeholder; the constructor seeds it with only the
        /// placeholder.
        /// </summary>
        public ObservableCollection<ScannedDoc> Images { get; set; }
        public string Cancel => Utils.GetText("common.cancel");
        public string Scan => Utils.GetText("common.scan");
        public string Confirm => Utils.GetText("common.confirm");
        public string CropRotate => Utils.GetText("doc_scan.crop_rotate");
        public string Delete => Utils.GetText("common.delete");

        private string _selectedImagePath;
        public string SelectedImagePath
        {
            get => _selectedImagePath;
            set => SetProperty(ref _selectedImagePath, value);
        }

        private ScannedDoc _selectedDoc;
        public ScannedDoc SelectedDoc
        {
            get => _selectedDoc;
            set
            {
                SetProperty(ref _selectedDoc, value);
                // Keeps the preview path in step with the selection; it becomes null when the
                // selection is cleared.
                SelectedImagePath = value?.Path;
            }
        }
        private bool _scrollToStart;
        public bool ScrollToStart
        {
            get => _scrollToStart;
            set => SetProperty(ref _scrollToStart, value);
        }

        public Command DeleteTapped { get; }
        public Command<ScannedDoc> SelectTapped { get; }
        public Command EditTapped { get; }

        /// <summary>
        /// Used only to scroll the list after a new page is added.
        /// </summary>
        CollectionView ColImages;
        /// <summary>
        /// Marker path that identifies the add tile; every loop and check below compares paths
        /// against it.
        /// </summary>
        public string scanImage = "add.png";
        public DocScanViewModel(Page page, CollectionView ColImages)
        {
            this.page = page;
            this.ColImages = ColImages;
            Images = new ObservableCollection<ScannedDoc> {
                new ScannedDoc (scanImage)
            };
            DeleteTapped = new Command(OnDeleteTapped);
            SelectTapped = new Command<ScannedDoc>(OnSelectTapped);
            EditTapped = new Command(OnEditTapped);
        }
        /// <summary>
        /// Sets IsSelected on the entry equal to SelectedDoc and clears it elsewhere, then rebuilds
        /// the list with every placeholder removed and exactly one appended, so an item added after
        /// the tile ends up before it.
        /// </summary>
        public async void updateIndex()
        {
            List<ScannedDoc> temp = new List<ScannedDoc>();
            foreach (var img in Images)
            {
                img.IsSelected = img == SelectedDoc;
                if (img.Path != scanImage)
                    temp.Add(img);
            }
            Images.Clear();
            foreach (var img in temp)
            {
                Images.Add(img);
            }
            Images.Add(new ScannedDoc(scanImage));
            OnPropertyChanged("Images");
            Images = new ObservableCollection<ScannedDoc>(Images);
        }
        private async void OnDeleteTapped()
        {
            try
            {
                // The add tile cannot be deleted; its path is not a file on disk.
                if (SelectedDoc != null && SelectedDoc.Path != scanImage)
                {

                    // The position is read before removal so the neighbour that slides into it can
                    // be selected.
                    var index = Images.IndexOf(SelectedDoc);
                    Utils.DeleteFile(SelectedDoc.Path);
                    Images.Remove(SelectedDoc);
                    OnPropertyChanged("Images");
                    // Example: for [A, B, C, +], deleting B leaves [A, C, +] and index 1 < 2
                    // selects C; deleting C leaves [A, B, +], 2 < 2 fails and Images[Count - 2]
                    // selects B; deleting the only page leaves [+] and selects the placeholder.
                    if (Images.Count == 1)
                        SelectedDoc = Images[0];
                    else if (index < Images.Count - 1)
                    {
                        SelectedDoc = Images[index];
                    }
                    else if (Images.Count > 0)
                    {
                        SelectedDoc = Images[Images.Count - 2];
                    }
                    else
                    {
                        SelectedDoc = null;
                    }
                    updateIndex();
                }
            }
            catch (Exception ex) { Utils.LogError("OnDeleteTapped", ex); }
        }
        private async void OnSelectTapped(ScannedDoc item)
        {
            try 
            {
                if (item != null)
                {
                    // Tapping the add tile starts a capture instead of selecting it.
                    if (item.Path == scanImage)
                    {
                        scanDocuments();
                    }
                    else
                    {
                        SelectedDoc = item;
                        updateIndex();
                    }
                }
            }catch (Exception ex) { Utils.LogError("OnSelectTapped", ex); }
        }

        public async Task scanDocuments(bool isGellery = false)
        {
            // The whole capture flow runs on the main thread, as MediaPicker calls are made from
            // here.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {

                    IsBusy = true;
                    FileResult cameraResponse;
                    if (isGellery)
                        cameraResponse = await MediaPicker.PickPhotoAsync();
                    else
                        cameraResponse = await MediaPicker.CapturePhotoAsync();

                    var fileResultPath = cameraResponse.FullPath;
                    // The chosen image is read as a stream so it can be copied under a name the
                    // app controls.
                    await using Stream? imageStream = await cameraResponse?.OpenReadAsync();
                    if (imageStream != null && imageStream != Stream.Null)
                    {
                        // The picked file is copied into app data under a new name ending in its
                        // own, so picking the same photo again adds another page.
                        var tempFile = Path.Combine(FileSystem.Current.AppDataDirectory, $"{Guid.NewGuid():N}-{cameraResponse?.FileName}");
                        // CreateNew fails if the file already exists; the GUID prefix keeps each
                        // copy's name distinct.
                        using (FileStream fileStream = new FileStream(tempFile, FileMode.CreateNew))
                        {
                            await imageStream!.CopyToAsync(fileStream).ConfigureAwait(false);
                            await imageStream.FlushAsync().ConfigureAwait(false);
                        }
                        fileResultPath = tempFile;
                    }
                    // On Android the file returned by the picker is removed once its copy exists.
                    if (DeviceInfo.Current.Platform == DevicePlatform.Android)
                    {
                        Utils.DeleteFile(cameraResponse.FullPath);
                    }
                    await Application.Current.Dispatcher.DispatchAsync(async () =>
                    {
                        var item = new ScannedDoc(fileResultPath);
                        // AddItem appends the page and moves the placeholder after it before the
                        // page is selected.
                        AddItem(item);
                        {
                            if (DeviceInfo.Current.Platform == DevicePlatform.Android)
                            {
                                updateIndex();
                                CallOnPropertyChanged("Images");
                            }
                        }
                        SelectedDoc = item;
                        updateIndex();
                        IsBusy = false;
                        // The last index is the add tile, so scrolling to it also brings the new
                        // page, just before it, into view.
                        ColImages.ScrollTo(Images.Count - 1, -1, ScrollToPosition.MakeVisible, true);
                    });
                }
                catch (FeatureNotSupportedException fnsEx)
                {
                    // Feature not supported on device
                    IsBusy = false;
                }
                catch (PermissionException pEx)
                {
                    // Permissions not granted
                    IsBusy = false;
                    // After a permission failure, camera permission is requested and the capture
                    // is started again only if it is granted.
                    var status = await Permissions.RequestAsync<Permissions.Camera>();
                    if (status == PermissionStatus.Granted)
                    {
                        scanDocuments();
                    }
                }
                catch (Exception ex)
                {
                    // Exception occurred
                    IsBusy = false;
                    Console.WriteLine("CapturePhotoAsync THREW: " + ex.Message);
                }
            });
        }

        private async void OnEditTapped()
        {
            try
            {
                // With no selection and only the add tile present, there is nothing to edit.
                if (SelectedDoc == null && Images.Count == 1)
                    return;
                if (SelectedDoc == null)
                    SelectedDoc = Images[0];
                // Editing while the add tile is selected behaves like tapping it.
                if (SelectedDoc.Path == scanImage)
                    await scanDocuments();
                else
                {
                    // Captured before cropping so the old file can be removed once the cropped
                    // file replaces it.
                    var previousPath = SelectedDoc.Path;
                    var cropper = new ImageCropper.Maui.ImageCropper
                    {
                        Success = (imageFile) =>
                        {
                            Application.Current.Dispatcher.DispatchAsync(() =>
                            {
                                SelectedDoc.Path = imageFile;
                                // Changing the path of the selected item does not go through the
                                // SelectedDoc setter, so the preview path is set here directly.
                                SelectedImagePath = imageFile;
                                OnPropertyChanged("Images");
                                updateIndex();
                                // The old file is deleted only when the cropper produced a
                                // different path, so it never deletes the file now in use.
                                if (!previousPath.Equals(SelectedDoc.Path))
                                    Utils.DeleteFile(previousPath);
                            });
                        }
                    };
                    cropper.Show(page, SelectedDoc.Path);
                }
            }
            catch (Exception ex) { Utils.LogError("OnSelectTapped", ex); }
        }

        /// <summary>
        /// The item is added at the end; updateIndex then moves it in front of the placeholder,
        /// e.g. [A, +] plus B becomes [A, B, +].
        /// </summary>
        public void AddItem(ScannedDoc item)
        {
            Images.Add(item);
            updateIndex();
            OnPropertyChanged("Images");
        }

        /// <summary>
        /// Lets callers outside the class raise change notifications for any property name.
        /// </summary>
        public void CallOnPropertyChanged(string value)
        {
            OnPropertyChanged(value);
        }
        /// <summary>
        /// Each page is scaled by integer division by resize, and quality selects the resampling
        /// filter used for that scaling.
        /// </summary>
        public void GenerateDocument(SKFilterQuality quality, int resize = 2)
        {
            if (Images.Count > 0)
            {
                var fi = new FileInfo(Utils.PDF_PATH);
                // An existing PDF is deleted, then polled every 100 ms until the file system
                // reports it gone, before the new one is opened at the same path.
                if (fi.Exists)
                {
                    fi.Delete();

                    fi.Refresh();

                    while (fi.Exists)
                    {
                        System.Threading.Thread.Sleep(100);

                        fi.Refresh();
                    }
                }
                // create an SKFileWStream to store the document
                using (var wstream = SKFileWStream.OpenStream(Utils.PDF_PATH))
                // create a PDF document
                using (var document = SKDocument.CreatePdf(wstream, 300))
                {
                    if (document == null) return;
                    foreach (var img in Images)
                    {
                        // The add tile is skipped, so only real pages become PDF pages.
                        if (img.Path != scanImage)
                        {

                            using (var image = SKImage.FromEncodedData(img.Path))
                            {
                                using var skBitmap = SKBitmap.FromImage(image);
                                SKBitmap? bitmap = null;
                                // On iOS, a page with a non-zero Rotation is drawn turned into a
                                // bitmap whose width and height are swapped.
                                if (DeviceInfo.Platform == DevicePlatform.iOS && img.Rotation != 0)
                                {
                                    var rotated = new SKBitmap(skBitmap.Height, skBitmap.Width);
                                    using var surface = new SKCanvas(rotated);
                                    // Translating by the new width and then rotating maps a
                                    // 90-degree turn into the swapped bitmap: a source pixel (x,
                                    // y) lands at (height − y, x).
                                    surface.Translate(rotated.Width, 0);

                                    surface.RotateDegrees(img.Rotation);
                                    surface.DrawBitmap(skBitmap, 0, 0);
                                    bitmap = rotated;
                                }
                                else
                                {
                                    bitmap = skBitmap;
                                }

                                // Example: a 3000×4000 photo with resize 2 becomes 1500×2000.
                                var resizedInfo = new SKImageInfo(bitmap.Width / resize, bitmap.Height / resize);
                                using var resizedBitmap = bitmap.Resize(resizedInfo, quality);
                                // Only the temporary rotated bitmap is disposed here; the decoded
                                // bitmap is released by its own using.
                                if (bitmap != skBitmap)
                                    bitmap.Dispose();

                                // begin a new page
                                using SKCanvas canvas = document.BeginPage(resizedBitmap.Width, resizedBitmap.Height);

                                // draw the image
                                canvas.DrawBitmap(resizedBitmap, 0, 0);

                                // end the page
                                document.EndPage();
                            }
                        }
                    }
                    // close the PDF document
                    document.Close();

                    // flush the data to the disk
                    wstream.Flush();
                }
            }
        }
    }
}
