using System;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// One command to the simulation service. Only the fields a command means are assigned; the
    /// rest stay at their defaults, and BridgeClient leaves the unset ones out of the JSON line.
    /// </summary>
    [Serializable]
    internal sealed class BridgeCommand
    {
        public string cmd;
        public string action;
        public string name;
        public string color;
        public string background;
        public string customSetting;
        public string description;
        public string fontName;
        public string imageData;
        public string mapSize;
        public string memoryId;
        public string office;
        public string origin;
        public string outlineColor;
        public string path;
        public string sectDisposition;
        public string sectPath;
        public string culture;
        public string religion;
        public string terrainTemplate;
        public string text;
        public int ageYears;
        public int biome;
        public int countryCount;
        public int countryId;
        public int districtId;
        public int elapsedMonth;
        public int grade;
        public int holderId;
        public int layer;
        public int lifespanYears;
        public int objectId;
        public int personId;
        public int provinceId;
        public int realm;
        public int seed;
        public int targetCountryId;
        public int techniqueId;
        public int treasureId;
        public int value;
        public double amount;
        public double economy;
        public double military;
        public double stability;
        public double technology;
        public double treasury;
        public double x;
        public double y;
        public float fontSize;
        public float health;
        public float loyalty;
        public float opacity;
        public float outlineWidth;
        public float rotation;
        public float scale;
        public float talent;
        public long population;
        public long maximumPopulation;
        public bool bold;
        public bool italic;
        public bool enabled;
        public bool visible;
        public bool defenseLocked;
        public bool populationLocked;
        public bool spiritLocked;
        public int[] cells;
        public int[] heights;
    }

    /// <summary>A line from the simulation service: a reply echoing its command's id, or a pushed snapshot without one.</summary>
    [Serializable]
    internal sealed class BridgeReply
    {
        public string id;
        public bool ok;
        public string error;
        public BridgeSnapshot snapshot;
        public HistoryReplayFrameData history;
    }

    /// <summary>
    /// The service's state after a command or a month. The world is complete here: BridgeClient has
    /// already merged the wire's sync into it.
    /// </summary>
    [Serializable]
    internal sealed class BridgeSnapshot
    {
        public WorldData world;
        public int selectedCountryId;
        public int speed;
        public bool busy;
        public string status;
        public string lastError;
        public HistoryRangeData historyRange;
        public float monthProgress;
        public bool mapEditCanUndo;
        public bool mapEditCanRedo;
    }
}
