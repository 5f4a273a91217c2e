namespace Seltalin.Cad.Models.ImageEdit;

/// <summary>Image Edit backend operation.</summary>
public enum ImageEditOperation
{
    Banana,
    Seg,
    Upscale
}
