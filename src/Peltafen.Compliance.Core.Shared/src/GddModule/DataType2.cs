namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Data type of a Gdd repository column. A column bound to a description type uses Descripcion.
    /// </summary>
    public enum DataType2
    {
        Caracter,

        Numerico,

        Descripcion,
    }
}
