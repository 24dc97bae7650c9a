namespace JaldeNia
{
    // the ini that RunGame writes to system\L2L.ini for the Essence client
    public static class L2Ini
    {
        public const string Essence = "[URL]\r\nProtocol=l2\r\nServerAddr=localhost\r\nPort=2106";
    }
}
