using Emgu.CV.CvEnum;
using System;
using System.Diagnostics;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// A binary components task detects the connected components using the defined ICclImplementation
    /// and calls Execute() for each detected component within the source image and at the position the tag was detected.
    /// The target image is cleared each time the ImageTaskResult object is created (and Execute is called)
    /// </summary>
    public abstract class BinaryComponentTask : BinaryImageTask
    {
        /// <summary>
        /// Labels are written into the 32 bpp label image given to the constructor. That image must
        /// be at least as large as the processed images.
        /// </summary>
        protected ConnectedComponentLabeling  CCL { get; private set; }                
        private readonly IntPtr labelImagePointer;

        public BinaryComponentTask(IntPtr labelImage32bpp) 
        { 
            CCL = new ConnectedComponentLabeling(new StandardCclImplementation());    
            labelImagePointer = labelImage32bpp;
        }

        public override ImageTaskResult Run(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // Labelling runs on the unchanged source first, so Execute in derived classes can read
            // the labels. Its time is returned together with Execute's.
            ImageTaskResult result = CCL.Run(sourceImagePointer, labelImagePointer, stride, width, height);

            Stopwatch sw = new();
            sw.Start();
            // clear target picture
            FillImageData(targetImagePointer, 255, stride * height);
            
            //call execute for each task
            Execute(sourceImagePointer, targetImagePointer, stride, width, height);
            
            sw.Stop();
            result.AddProcessingTime(sw.Elapsed);

            return result;
        }

    }    
}
