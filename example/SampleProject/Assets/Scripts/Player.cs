/*
 * Sample script whose Attack returns Weapon.Hit's amount, so it needs Weapon and Damage.
 */
namespace Sample
{
    public class Player
    {
        public Weapon weapon = new Weapon();

        public int Attack()
        {
            return weapon.Hit().amount;
        }
    }
}
