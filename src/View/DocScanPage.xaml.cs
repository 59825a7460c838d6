/*
 * Scans pages into a list the user can reorder, then builds one PDF from them. The key the page is
 * opened with sets the PDF's location and its size ceiling. The view model does the scanning and
 * PDF writing. This page parses the key and keeps vm.Images in the order shown. On upload it runs
 * SetDocument on a background thread, which regenerates the PDF until it fits, deletes the page
 * images and pops back on the UI thread. Utils.PDF_PATH is shared: it is set on open, read back
 * after each GenerateDocument call and cleared on back.
 */
using GarreZo.Common;
using GarreZo.Controls;
using GarreZo.Models;
using GarreZo.ViewModels;
using Microsoft.Maui.Dispatching;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
namespace GarreZo.View
{

    public partial class DocScanPage : ContentPage
    {
        private DocScanViewModel vm;
        private List<string> _reorderedPaths;
        /// <summary>
        /// Size ceiling in megabytes for the generated PDF; replaced by the second '#'-separated
        /// part of the key.
        /// </summary>
        private int maxSize = 15;

        public DocScanPage(string key)
        {
            InitializeComponent();
            
            try
            {

                vm = new DocScanViewModel(this, ColView);
                BindingContext = vm;

                // The key is split on '#': part 1 is the size ceiling and part 2 is the PDF file
                // name. A key with too few parts throws here, and the catch leaves the later
                // values as they were.
                maxSize = Utils.ToInt(key?.Split('#')?[1], 15);
                Utils.PDF_PATH = FileSystem.AppDataDirectory + "/" + key?.Split('#')?[2] + ".pdf";

            }
            catch (Exception)
            {

            }

            // Not awaited, so scanning starts as soon as the page is built.
            vm.scanDocuments(false);

        }

        private async void Scan_Clicked(object sender, EventArgs e)
        {
            await vm.scanDocuments(false);
        }

        private void ColView_ReorderCompleted(object sender, EventArgs e)
        {
            if (ColView.ItemsSource is ObservableCollection<ScannedDoc> obsCollection){
                // Copies the dragged order back into vm.Images so the PDF follows the order on
                // screen.
                _reorderedPaths = obsCollection.Select(doc => doc.Path).ToList();    
                vm.Images.Clear();
                foreach (var doc in  obsCollection){
                    vm.Images.Add(doc);
                }
                // Force the UI to update
                OnPropertyChanged(nameof(vm.Images));
            }
        }

        private void Upload_Clicked(object sender, EventArgs e)
        {
            try
            {
            vm.IsBusy = true;
            // Fewer than two entries counts as nothing to upload.
            if(vm.Images.Count <= 1)
            {
                Application.Current.Windows[0].Page.DisplayAlert("", Utils.GetText("doc_scan.no_document"), Utils.GetText("common.ok"));
                vm.IsBusy = false;
                return;
            }

            // The PDF work runs off the UI thread; SetDocument dispatches back itself for
            // navigation and errors.
            var thread = new System.Threading.Thread(() => { SetDocument(); return; });
            thread.Start();
            }
            catch (Exception ex)
            {
                vm.IsBusy = false;
                Application.Current.Windows[0].Page.DisplayAlert("!Error", ex.Message ?? "", Utils.GetText("common.ok"));
            }
        }


        private async Task SetDocument()
        {
            try
            {
                // The second argument rises from 2 to 5 while the file exceeds maxSize. With
                // maxSize 15, a 20 MB pass at 2 is redone at 3, and a 12 MB result there stops.
                // The pass at 5 is not measured.
                vm.GenerateDocument(SKFilterQuality.High, 2);
                var info = new FileInfo(Utils.PDF_PATH);
                double fileSizeInMb = info.Length / (1024.0 * 1024.0);
                if (fileSizeInMb > maxSize)
                {
                    vm.GenerateDocument(SKFilterQuality.High, 3);
                    info = new FileInfo(Utils.PDF_PATH);
                    fileSizeInMb = info.Length / (1024.0 * 1024.0);
                    if (fileSizeInMb > maxSize)
                    {
                        vm.GenerateDocument(SKFilterQuality.High, 4);
                        info = new FileInfo(Utils.PDF_PATH);
                        fileSizeInMb = info.Length / (1024.0 * 1024.0);
                        if (fileSizeInMb > maxSize)
                        {
                            vm.GenerateDocument(SKFilterQuality.High, 5);
                        }
                    }
                }



                // Page files are deleted only after every generation pass succeeds; an exception
                // above keeps them.
                foreach (var doc in vm.Images)
                {
                    Utils.DeleteFile(doc.Path);
                }

                await Application.Current.Dispatcher.DispatchAsync(async () =>
                {
                    returnToPortal();
                });
            }
            catch (Exception ex)
            {
                await Application.Current.Dispatcher.DispatchAsync(() =>
                {
                    vm.IsBusy = false;
                    Application.Current.Windows[0].Page.DisplayAlert("!Error", ex.Message ?? "", Utils.GetText("common.ok"));
                });
            }
        }


        void returnToPortal()
        {
            Navigation.PopAsync();
        }

        void BackTapped(System.Object sender, EventArgs eventArgs)
        {
            OnBackButtonPressed();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if(DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.Idiom == DeviceIdiom.Tablet){
                
                if (this.ColView.ItemsLayout is LinearItemsLayout linearLayout)
                {
                    linearLayout.ItemSpacing = 0;
                }
            }

        }
        /// <summary>
        /// Returning true stops the default back handling, since this method pops the page itself.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Utils.PDF_PATH = null;
            Navigation.PopAsync();
            return true;
        }
    }
}
