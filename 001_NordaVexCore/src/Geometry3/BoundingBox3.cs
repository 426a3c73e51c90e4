/*
 * Axis-aligned box that grows one point at a time. It starts inverted through Vazia, so the first
 * included point sets both its minimum and maximum. A flag records whether any point was included,
 * which lets Raio report zero for an empty box.
 */
namespace NordaVex.Core.Geometry3
{
    /// <summary>Caixa delimitadora do prédio, alinhada aos eixos.</summary>
    public struct BoundingBox3
    {
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        private bool _temConteudo;

        /// <summary>
        /// Minimums start at the largest double and maximums at the smallest, so any first point
        /// passes every test in Incluir. A default struct would start at zeros instead.
        /// </summary>
        public static BoundingBox3 Vazia => new()
        {
            MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue,
            MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue,
        };

        public readonly bool TemConteudo => _temConteudo;

        public void Incluir(Point3 p)
        {
            if (p.X < MinX) MinX = p.X;
            if (p.Y < MinY) MinY = p.Y;
            if (p.Z < MinZ) MinZ = p.Z;
            if (p.X > MaxX) MaxX = p.X;
            if (p.Y > MaxY) MaxY = p.Y;
            if (p.Z > MaxZ) MaxZ = p.Z;
            _temConteudo = true;
        }

        public readonly Point3 Centro => new((MinX + MaxX) / 2, (MinY + MaxY) / 2, (MinZ + MaxZ) / 2);

        /// <summary>Raio da esfera que envolve a caixa.</summary>
        public readonly double Raio
        {
            get
            {
                if (!_temConteudo) return 0;
                var dx = MaxX - MinX;
                var dy = MaxY - MinY;
                var dz = MaxZ - MinZ;
                // Half the box diagonal: a 2 by 3 by 6 box has diagonal 7, giving a radius of 3.5.
                return new Point3(dx, dy, dz).Comprimento / 2;
            }
        }
    }
}
