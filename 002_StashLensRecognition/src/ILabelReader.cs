/*
 * Contract for turning a label image into an OcrReading for a named pass, with cancellation and
 * disposal.
 */
namespace StashLens.Recognition;

public interface ILabelReader:IDisposable
{
  OcrReading Read(PixelImage label,string pass,CancellationToken cancellation);
}
