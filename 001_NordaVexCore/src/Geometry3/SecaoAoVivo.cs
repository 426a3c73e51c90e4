using System;

namespace NordaVex.Core.Geometry3
{
    /// <summary>
    /// Seção ao vivo do 3D: um plano horizontal que esconde tudo que fica acima da
    /// cota dele.
    /// </summary>
    public sealed class SecaoAoVivo
    {
        public bool Ativa { get; set; }

        /// <summary>Um ponto do plano de corte — a altura dele é a cota do corte.</summary>
        public Point3 Origem { get; set; }

        /// <summary>Normal do plano de corte, voltada para baixo: fica o que está
        /// abaixo da cota.</summary>
        public static readonly Point3 Normal = new(0, 0, -1);

        // ---- origem do plano altimétrico -----------------------------------
        /// <summary>Põe a origem de corte no centro da caixa, logo acima do topo
        /// dela, de modo que tudo o que a caixa contém fique visível.</summary>
        public void IniciarSobre(BoundingBox3 caixa) =>
            Origem = new Point3((caixa.MinX + caixa.MaxX) / 2,
                                (caixa.MinY + caixa.MaxY) / 2,
                                caixa.MaxZ + 0.01);

        /// <summary>Corta a malha do prédio pelo plano.</summary>
        public Mesh3 Recortar(Mesh3 malha) =>
            MeshCutter.Recortar(malha, Origem, Normal, out _);

        /// <summary>
        /// Quanto o plano deve subir ou descer em Z para um deslocamento vertical de
        /// <paramref name="dyPixelsTela"/> na tela: projeta um passo de uma unidade em Z
        /// a partir de <paramref name="pontoDoEixo"/> e divide o deslocamento pela altura
        /// dele na tela. Zero quando esse passo quase não aparece na tela.
        /// </summary>
        public static double DeltaZ(Camera3 camera, double larguraPx, double alturaPx,
            Point3 pontoDoEixo, double dyPixelsTela)
        {
            var projecao = camera.Preparar(larguraPx, alturaPx);
            var baixo = projecao.Projetar(pontoDoEixo);
            var ajustado = pontoDoEixo;
            // Origin step of one unit in Z; if one Z unit spans 50 screen pixels, a 100-pixel drag
            // moves the plane 2 units, and the result is signed by the screen Y direction.
            ajustado.Z += 1;
            var cima = projecao.Projetar(ajustado);
            var dyPorZ = cima.Y - baixo.Y;
            // When the Z axis points nearly at the viewer its projection is almost zero, and
            // dividing by it would blow up, so zero is returned.
            return Math.Abs(dyPorZ) < 1e-6 ? 0 : dyPixelsTela / dyPorZ;
        }
    }
}
