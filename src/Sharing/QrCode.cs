using QRCoder;

namespace NorlaZa.Borne.Sharing;

/// <summary>Matrice d'un QR code (codage confié à QRCoder) ; true = module sombre, sans zone de silence.</summary>
public sealed class QrCode
{
    private const int Quiet = 4;   // QRCoder ajoute 4 modules de silence de chaque côté
    private readonly QRCodeData _data;

    private QrCode(QRCodeData data) => _data = data;

    public static QrCode Encode(string text) =>
        new(new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.M));

    /// <summary>Modules par côté.</summary>
    public int Size => _data.ModuleMatrix.Count - 2 * Quiet;

    public bool this[int x, int y] => _data.ModuleMatrix[y + Quiet][x + Quiet];
}
