/*
 * Sample script whose Hit always returns a Damage with amount 10.
 */
namespace Sample
{
    public class Weapon
    {
        public Damage Hit()
        {
            return new Damage { amount = 10 };
        }
    }
}
