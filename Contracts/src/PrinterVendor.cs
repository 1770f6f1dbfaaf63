/*
 * The members have no explicit values, so each is numbered by its position from zero, and
 * inserting or reordering members renumbers every later one.
 */
namespace Contracts
{
    public enum PrinterVendor
    {
        HPINC,
        OTHER,
        KYOCERAORIG,
        UNKNOWN,
        BROTHERIND,
        CANONKK,
        CANONTEC,
        CANONJPNINC,
        CANONINC_PHP,
        EPSONCOR,
        EPSONTMINC,
        FUJIXEROXORIGJPN,
        KONICAPRI,
        KONICAMIN,
        RICOHPRI,
        TOSHIBABCK,
        XEROXCORP,
        XEROXORIG,
        MICROSOFT,
        GOOGLE,
        BLUEBEAM
    }
}
