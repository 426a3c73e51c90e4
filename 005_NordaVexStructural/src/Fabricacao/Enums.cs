/*
 * Two zero-based enums; EixoDoBanzo and Reta are their default values.
 */
using NordaVex.Structural.Fabricacao;

namespace NordaVex.Structural.Fabricacao;
public enum EncaixeDaAlma { EixoDoBanzo, FaceDoBanzo }
public enum FormaDaBarra { Reta, UComGanchos90, EmL, Estribo, Grampo, EstriboCircular }
