namespace AtlasPirateShips
{
    /// <summary>Stored as an int in AtlasPirateAlertState and read back by the alert icons.</summary>
    internal enum PirateAlertState { None = 0, Suspicious = 1, Threat = 2, Attack = 3 }

    /// <summary>Stored as a Ship.Speed int in AtlasPirateSailMode.</summary>
    internal enum PirateSailMode { MovingToTarget = (int)Ship.Speed.Half }

    /// <summary>Stored modes are clamped to Search..Boarding; the others are never stored.</summary>
    internal enum PirateMovementMode { None = -1, Search, Ram, Parallel, Retreat, Boarding, Anchored, Patrol, Normal = Search }
}
