namespace OGWoodenDoll
{
    // A moment in a clip: Kind 2 marks an attack's strike, Kind 3 the throw's release.
    public struct ClipEvent
    {
        public float Time;
        public int Kind;
        public int Arg;
    }
}
