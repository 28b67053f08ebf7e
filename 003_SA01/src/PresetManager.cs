/*
 * Declares an empty PresetManager class with only a parameterless constructor.
 */
namespace SA01 {
    class PresetManager {

        public PresetManager() {

        }
    }
}
