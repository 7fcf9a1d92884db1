// Stand-in for the game's zone loading radii.
public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int DistantSimulationDistance;
    public bool Distant;

    public SimulationDistance(int near, int distant, bool includeDistant)
    {
        NearSimulationDistance = near;
        DistantSimulationDistance = distant;
        Distant = includeDistant;
    }

    public int TotalSimulationDistance => NearSimulationDistance + (Distant ? DistantSimulationDistance : 0);
}
