/*
 * Plain models for organizations, nested program lists and release notes.
 */
using System;
using System.Collections.ObjectModel;

namespace GarreZo.Models;

public class Organization
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }

    public string ImageString { get; set; }

    /// <summary>
    /// Builds a new ImageSource on every read. ImageString is decoded only when the stream opens,
    /// so a null or non-base64 value throws at that point.
    /// </summary>
    public ImageSource Image => ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(ImageString)));
}


public class ProgramModel
{
    public string programName { get; set; }
    public string state { get; set; }
    public string applicationName { get; set; }
    public bool IsSelected { get; set; }

    public ObservableCollection<ProgramModel> programs { get; set; }
}



public class UpdateNotes
{
    public string Note { get; set; }
    public string ReleaseDate { get; set; }
}
