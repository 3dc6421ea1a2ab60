/*
 * The one licence type, which FeatureNames maps to a display name.
 */
namespace Fenvito.Security.Basis {
    public enum LizenzTyp { ZetaMandantClient }
}
