/*
 * An empty class with only a parameterless constructor and no state.
 */
namespace ConnectCommon.BLE
{
    public class CharacteristicProperties
    {
        public CharacteristicProperties()
        {
             
        }
    }
}
