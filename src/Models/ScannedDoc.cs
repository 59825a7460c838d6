/*
 * Represents one scanned page in a list the user can reorder and select. It holds the file path, a
 * rotation, up and down move flags and a selection flag. The setters only store values and raise
 * no change notification, so bound views update only when they read the properties again. Border
 * derives its colour from the selection flag.
 */
using Microsoft.Maui.Controls;

namespace GarreZo.Models
{
    public class ScannedDoc
    {
        private string _Path;
        private int _rotation;

        private bool _CanMoveUp;
        private bool _CanMoveDown;
        private bool _isSelected = false;
        public ScannedDoc() { }
        public ScannedDoc(string path)
        {
            Path = path;
        }

        public string Path
        {
            get => _Path;
            set
            {
                _Path = value;

            }
        }

        public int Rotation
        {
            get => _rotation;
            set
            {
                _rotation = value;
            }
        }

        public bool CanMoveUp
        {
            get => _CanMoveUp;
            set
            {
                _CanMoveUp = value;
            }
        }

        public bool CanMoveDown
        {
            get => _CanMoveDown;
            set
            {
                _CanMoveDown = value;
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
            }
        }

        /// <summary>
        /// Recomputed on each read: #1abd8e when selected, white otherwise.
        /// </summary>
        public Microsoft.Maui.Graphics.Color Border
        {
            get
            {
                if (IsSelected)
                   return Microsoft.Maui.Graphics.Color.FromArgb("#1abd8e");
                else
                    return Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF");
            }
        }
    }
}
