/*
 * Pairs an output image with the run record of its task.
 */
namespace Brilato.Core.ImageProcessing {
    public class ImageProcessingResult {
        public Image ResultImage { get; set; }
        public ImageTaskResult ProcessingResult { get; set; }
    }
}
