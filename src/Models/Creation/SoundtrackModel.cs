/*
 * Holds a soundtrack's id, name and path. The empty constructor leaves all three at their
 * defaults.
 */
using Android.Media;
using Android.OS;
using System;
using System.IO;
using Dravevik.Utils;

namespace Dravevik.Models.Creation
{
    public class SoundtrackModel
    {
        public SoundtrackModel()
        {
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
