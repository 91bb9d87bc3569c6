namespace SRODL.ClassDefinition.SafetyProtocols
{
    public enum RetType
    {
        POSITION,
        POSITIONCELLID
    }

    /// <summary>
    /// Resultado do parse de uma mensagem da unidade: o tipo e o objecto
    /// </summary>
    public class ReturnableType
    {
        public RetType ReturningType { get; set; }
        public object ReturningObject { get; set; }
    }
}
