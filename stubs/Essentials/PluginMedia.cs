// Stand-in for Plugin.Media (+ .Abstractions): the camera writes a blank image into the phone's camera folder, the
// picker returns images of the phone's gallery folder (Host/PhoneState.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using Xamarin.Essentials.Host;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Full, MaxWidthHeight }
    public enum MediaPickerModalPresentationStyle { FullScreen, OverFullScreen }
    public enum CameraDevice { Rear, Front }

    public class MediaFile
    {
        public MediaFile(string path) { Path = path; }
        public string Path { get; }
    }

    public class PickMediaOptions
    {
        public bool RotateImage { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public int CompressionQuality { get; set; } = 100;
        public int? MaxWidthHeight { get; set; }
        public MediaPickerModalPresentationStyle ModalPresentationStyle { get; set; }
    }

    public class StoreCameraMediaOptions
    {
        public bool RotateImage { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public int CompressionQuality { get; set; } = 100;
        public int? MaxWidthHeight { get; set; }
        public CameraDevice DefaultCamera { get; set; }
    }

    public interface IMedia
    {
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null);
        Task<List<MediaFile>> PickPhotosAsync(PickMediaOptions options = null);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new PhoneMedia();

        class PhoneMedia : IMedia
        {
            /// <summary>
            /// The options are ignored in this stub: no resizing, compression, rotation or camera
            /// choice, unlike Plugin.Media, which applies them to the photo.
            /// </summary>
            public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
            {
                if (PhoneState.GetPermission(PhoneState.Camera) != true)
                    throw new UnauthorizedAccessException("Camera permission was not granted.");
                return Task.FromResult(new MediaFile(PhoneState.WriteBlankImage(PhoneState.CameraFolder, "IMG_")));
            }

            public async Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null)
                => (await Pick(false))?.FirstOrDefault();

            public Task<List<MediaFile>> PickPhotosAsync(PickMediaOptions options = null) => Pick(true);

            /// <summary>
            /// No picker is shown without a PickPhotos hook. In that case the whole gallery is
            /// returned when several images are asked for, and otherwise only its last image. An
            /// empty choice gives null.
            /// </summary>
            static async Task<List<MediaFile>> Pick(bool several)
            {
                var gallery = PhoneState.GalleryImages();
                var pick = PhoneState.PickPhotos;
                IReadOnlyList<string> chosen = pick != null ? await pick(gallery, several)
                    : several ? gallery : gallery.Skip(gallery.Count - 1).ToList();
                return chosen == null || chosen.Count == 0 ? null : chosen.Select(p => new MediaFile(p)).ToList();
            }
        }
    }
}
