/*
 * Sample data class; Weapon.Hit fills its amount and Player.Attack returns it.
 */
namespace Sample
{
    public class Damage
    {
        public int amount;
    }
}
