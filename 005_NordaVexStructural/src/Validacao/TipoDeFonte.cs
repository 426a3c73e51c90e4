/*
 * Three-member enum TipoDeFonte; SolucaoExata is zero and the default.
 */
namespace NordaVex.Structural.Validacao;
public enum TipoDeFonte { SolucaoExata, ContaANorma, ExemploPublicado }
