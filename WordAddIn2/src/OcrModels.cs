using System.Collections.Generic;
using System.Drawing;

namespace WordAddIn2
{
    public class OcrReviewedQuestion
    {
        public string Text { get; set; }
        public bool HasImage { get; set; }
        /// <summary>
        /// Nothing here keeps this list in step with HasImage.
        /// </summary>
        public List<int> ImageBox { get; set; }
        public bool IsImageOnly { get; set; }
        
        /// <summary>
        /// Indicates whether padding should be added when cropping this image.
        /// Defaults to true.
        /// </summary>
        public bool AddPaddingOnCrop { get; set; } = true;
        
        /// <summary>
        /// Stores the currently cropped preview in memory.
        /// </summary>
        public Image CroppedPreview { get; set; }
    }

    public class OcrScannedPage
    {
        public string PageTitle { get; set; }
        /// <summary>
        /// Starts empty so a new page can be looped over without a null check, but the public
        /// setter can still replace it with null.
        /// </summary>
        public List<OcrReviewedQuestion> Questions { get; set; } = new List<OcrReviewedQuestion>();
        
        /// <summary>
        /// Keeps the selected page image in memory.
        /// </summary>
        public Image PageImage { get; set; }
    }
}
