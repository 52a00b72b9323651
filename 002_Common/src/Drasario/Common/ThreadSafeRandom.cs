/*
 * Subclass of System.Random that runs its number-producing calls under a lock on a private object,
 * so threads sharing one instance take turns.
 */
using System;


namespace Drasario.Common
{
    public sealed class ThreadSafeRandom : Random
    {
        private object sync = new object();

        public ThreadSafeRandom() : base() { }

        public ThreadSafeRandom(int seed) : base(seed){ }

        public void Destroy(){
            // After this call, every locked method throws ArgumentNullException, because lock
            // rejects a null object.
            sync = null;
        }

        public override int Next(){
            lock(sync){
                return base.Next();
            }
        }

        public override int Next(int maxValue){
            lock(sync){
                return base.Next(maxValue);
            }
        }

        public override int Next(int minValue, int maxValue){
            lock(sync){
                return base.Next(minValue, maxValue);
            }
        }

        public override void NextBytes(byte[] buffer){
            lock(sync){
                base.NextBytes(buffer);
            }
        }

        public override double NextDouble(){
            lock(sync){
                return base.NextDouble();
            }
        }

        public float NextSingle(){
            // Goes through the overridden NextDouble, so it runs under the same lock.
            return (float)NextDouble();
        }
    }
}
