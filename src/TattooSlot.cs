using UnityEngine;

namespace ValheimTattoos
{
    /// <summary>
    /// Parte do corpo onde fica uma tatuagem.
    /// </summary>
    internal enum TattooSlot
    {
        /// <summary>
        /// Face is the only slot that checks the helmet; leg slots are detected through
        /// TattooSet.IsLeg.
        /// </summary>
        Face = 0,
        Chest,
        Back,
        LeftArm,
        RightArm,
        LeftLeg,
        RightLeg
    }
}
