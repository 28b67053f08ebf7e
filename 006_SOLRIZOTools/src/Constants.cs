/*
 * Speed of sound that Offset uses to turn frequency into wavelength.
 */
namespace SOLRIZO.Tools
{
    public static class Constants
    {
        public static double SoundSpeed = 343.0; 
    }
}
