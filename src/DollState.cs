namespace OGWoodenDoll
{
    // The doll's states, in the order of EnemyRegistration's behaviour states. The first twelve
    // travel through SetStateClientRpc; Dying and Dead are set on every machine by the death.
    internal enum DollState
    {
        Wandering,
        Alert,
        Staring,
        Pointing,
        Twerking,
        Chasing,
        ChasingToGrab,
        Attacking,
        Grabbing,
        Carrying,
        Throwing,
        Searching,
        Dying,
        Dead
    }
}
