/*
 * Depreciation methods, with explicit values starting at 1.
 */
namespace BribeRio.SharedModels;
public enum AfaMethode { Linear = 1, GeringwertigesWirtschaftsgut = 2, Sammelposten = 3 }
