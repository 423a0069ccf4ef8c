/*
 * Exposes the executing assembly's file version, prefixed with "Version: ", for binding. It is
 * read once in the constructor, and PropertyChanged is never raised.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using EpbSharedLib.SharedClasses;

namespace GalneRex.ViewModels
{
    public class AboutViewModel : INotifyPropertyChanged
    {
        public AboutViewModel()
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);

            FileVersion = "Version: " + versionInfo.FileVersion;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string FileVersion { get; private set; }
    }
}
