/*
 * Mutable data record with settable properties plus one internal integer field, PathRgb, without
 * accessors.
 */
namespace JalriNia {
 internal sealed class TerrainLocation
 {
  public string name{get;set;}
  internal int PathRgb;
  public double water{get;set;}
  public double foliage{get;set;}
  public double relief{get;set;}
  public string pathColor{get;set;}
  public int landmark{get;set;}
 }
}
