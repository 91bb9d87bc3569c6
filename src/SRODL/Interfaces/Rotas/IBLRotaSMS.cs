namespace SRODL.Interfaces.Rotas
{
    /// <summary>
    /// Escrita de uma posição na tabela RotaSMS
    /// </summary>
    public interface IBLRotaSMS
    {
        void Insert();
    }
}
