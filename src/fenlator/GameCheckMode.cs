namespace fenlator
{
    public enum GameCheckMode
    {
        Full,
        Fast,
        VeryFast,
    }
}
