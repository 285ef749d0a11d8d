namespace MideZa.VelteRel
{
    /// <summary>
    /// Command ids of the guidVelteRelCmdSet command set; each must match its IDSymbol in
    /// VelteRel.vsct.
    /// </summary>
    static class PkgCmdIDList
    {
        public const uint cmdidAddCallFlowGraph = 0x100;
    };
}
