namespace MidgardPlus.Lodge
{
    // What one of our folk is made to look like: which of the game's own characters they are built from,
    // its gear, and how it stands out in the world.
    public sealed class FolkWear
    {
        /// <summary>
        /// Strings default to "" and arrays to empty, not null.
        /// </summary>
        public string model = "";
        public string joint = "";
        public float x, y, z, pitch, yaw, roll;

        /// <summary>
        /// The position and rotation values are all zero unless given.
        /// </summary>
        public FolkWear(string model, string joint, float x = 0, float y = 0, float z = 0, float pitch = 0, float yaw = 0, float roll = 0)
        {
            this.model = model; this.joint = joint;
            this.x = x; this.y = y; this.z = z;
            this.pitch = pitch; this.yaw = yaw; this.roll = roll;
        }
    }

    public sealed class FolkLook
    {
        public string id = "";
        public bool woman;
        public string hair = "";
        public string beard = "";
        /// <summary>
        /// Three components each, white by default.
        /// </summary>
        public float[] skin = new[] { 1f, 1f, 1f };
        public float[] hairColour = new[] { 1f, 1f, 1f };
        public string chest = "";
        public string legs = "";
        public string helmet = "";
        public string shoulder = "";
        public string utility = "";
        public string left = "";
        public string right = "";
        public int stance;
        public bool sits;
        public float size = 1f;
        public string greet = "";
        public string[] idles = new string[0];
        public string near = "";
        public FolkWear[] wears = new FolkWear[0];
        /// <summary>
        /// Only x and z are given for placement, with no height, plus a yaw.
        /// </summary>
        public float x, z, yaw;
    }

    // A prop set beside one of the folk: one of the game's own prefabs or models, where it stands,
    // how it is turned, its size, and optionally the name of a fire effect it burns with.
    public sealed class FolkProp
    {
        public string prefab = "";
        public string model = "";
        public float x, z, yaw, wide, tall, deep;
        /// <summary>
        /// Left empty when the prop burns with no fire effect.
        /// </summary>
        public string fire = "";

        public FolkProp(string prefab, string model, float x, float z, float yaw, float wide, float tall, float deep, string fire = "")
        {
            this.prefab = prefab; this.model = model; this.x = x; this.z = z; this.yaw = yaw;
            this.wide = wide; this.tall = tall; this.deep = deep; this.fire = fire;
        }
    }
}
