using UnityEngine;

namespace ValheimTattoos
{
    // Uma tatuagem por parte do corpo: o símbolo, a cor e o tamanho/posição.
    internal class TattooEntry
    {
        public string Id;
        public Color Color = new Color(0.08f, 0.09f, 0.12f); // tinta escura por padrão
        public float Scale = 1f;
        public float OffsetV; // cima/baixo
        public float OffsetH; // esquerda/direita

        /// <summary>
        /// Shallow copy. All fields are values or an immutable string, so the copy is independent.
        /// </summary>
        public TattooEntry Clone() { return (TattooEntry)MemberwiseClone(); }

        // Só troca de mesh quando o formato da tattoo muda (símbolo, layout), nunca na cor.
        public bool SameShape(TattooEntry o)
        {
            // Color is left out, so a colour change keeps the existing mesh. Approximate
            // comparison avoids a rebuild from float noise.
            return o != null && o.Id == Id && Mathf.Approximately(o.Scale, Scale)
                && Mathf.Approximately(o.OffsetV, OffsetV) && Mathf.Approximately(o.OffsetH, OffsetH);
        }
    }
}
