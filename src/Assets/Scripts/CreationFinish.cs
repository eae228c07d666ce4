using UnityEngine;

namespace PuppetAtelier
{
    // How the paint catches light, passed to the shader as one constant.
    //
    //   Satin  0.0  the default
    //   Bisque  1.0
    //   Gloss  2.0
    public static class CreationFinish
    {
        public const string Bisque = "bisque";
        public const string Satin = "satin";
        public const string Gloss = "gloss";
        /// <summary>
        /// This order is not the order of the shader values.
        /// </summary>
        public static readonly string[] All = { Bisque, Satin, Gloss };

        /// <summary>
        /// Null and unknown ids fall back to Satin.
        /// </summary>
        public static string Of(string id) => id == Bisque || id == Gloss ? id : Satin;

        // The 0/1/2 the shader branches on.
        public static float Value(string id)
        {
            switch (Of(id))
            {
                case Bisque: return 1f;
                case Gloss: return 2f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Looked up once, so setting the value does not hash the name each time.
        /// </summary>
        public static readonly int Property = Shader.PropertyToID("_Finish");
    }
}
