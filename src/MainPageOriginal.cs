namespace RALNEVEX
{
    public partial class MainPageOriginal : ContentPage
    {
        /// <summary>
        /// Every reading's CaptureDateTime, to the second and the same in every culture: the
        /// string is the reading's identity in the list, the store and the upload.
        /// </summary>
        public const string DateTimeDisplayFormat = "yyyy'-'MM'-'dd' 'HH':'mm':'ss";
    }
}
