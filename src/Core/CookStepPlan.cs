/*
 * Result of planning one kitchen step: the producer, its batch count and whether it draws from
 * stock.
 */
namespace Renegades.Core
{
    // План шага кухни: узел, число партий и брать ли из запаса.
    public sealed class CookStepPlan
    {
        public CookProducer Producer;

        public int Batches;

        public bool FromStock;
    }
}
