namespace NORDALIO.NE.DLL
{
    /// <summary>
    /// V2 板的开/关状态码，与其指令一致（C3 01 开门，D4 01/02 开/关感应）
    /// </summary>
    public enum CabinetStatusV2 : byte
    {
        Open = 0x01,
        Close = 0x02,
    }
}
