/*
 * Fixed-size circular buffers of doubles and decimals. _head marks logical index 0, and the
 * indexer, Add and the MultiplyAdd variants address slots relative to it modulo Capacity. Enqueue
 * writes at _tail. Dequeue, DeqEnq and Shift zero each slot as the head leaves it, so a reused
 * slot starts from 0 before values are added into it. Count is not compared with Capacity:
 * enqueuing past it wraps _tail over older slots while Count keeps rising.
 */
namespace SOLRIZO.Tools
{
    public class QueueDouble
    {
        public double[] _array;
        public int Capacity;
        public int Count;
        int _head;
        int _tail;

        public QueueDouble(int capacity)
        {
            _array = new double[capacity];
            Capacity = capacity;
        }

        /// <summary>
        /// Pre-fills initialLength zeros, so Count and the tail sit initialLength slots ahead of
        /// the head.
        /// </summary>
        public QueueDouble(int capacity, int initialLength)
        {
            _array = new double[capacity];
            Capacity = capacity;
            for (int i = 0; i < initialLength; i++)
            {
                Enqueue(0);
            }
        }

        /// <summary>
        /// Advances head and tail together, zeroing each slot they leave. Count is unchanged.
        /// </summary>
        public void Shift(int count)
        {
            for (int i = 0; i < count; i++)
            {
                _array[_head] = 0;
                _head = (_head + 1) % Capacity;

                _array[_tail] = 0;
                _tail = (_tail + 1) % Capacity;
            }
        }

        /// <summary>
        /// Scans the raw array from a start of 0, so the result is never below 0.
        /// </summary>
        public double Max()
        {
            double max = 0;
            for (int i = 0; i < _array.Length; i++)
            {
                var sa = _array[i];
                if (sa > max) { max = sa; }
            }
            return max;
        }

        /// <summary>
        /// Maps a head-relative index to its physical slot.
        /// </summary>
        public int TranslateHead(int pos)
        {
            return (_head + pos) % Capacity;
        }

        public double this[int idx]
        {
            get
            {
                var pos = (_head + idx) % Capacity;
                return _array[pos];
            }

            set
            {
                var pos = (_head + idx) % Capacity;
                _array[pos] = value;
            }
        }

        public void Add(int idx, double val)
        {
            int pos = (_head + idx) % Capacity;
            _array[pos] += val;
        }

        /// <summary>
        /// Adds vals·mul from logical index idx, applying the modulo to each element.
        /// </summary>
        public void MultiplyAdd_2(int idx, double[] vals, double mul)
        {
            var TH = _head + idx;

            for (int i = 0; i < vals.Length; i++)
            {
                var find = (TH + i) % Capacity;
                _array[find] += (vals[i] * mul);
            }

          

        }


        /// <summary>
        /// Does the same through the indexer, one read and one write per element.
        /// </summary>
        public void MultiplyAdd_3(int idx, double[] vals, double mul)
        {
            for (int i = 0; i < vals.Length; i++)
            {
                var pos = idx + i;
                this[pos] = this[pos] + vals[i] * mul;
            }
        }

        /// <summary>
        /// Adds vals·mul from logical index idx in at most two contiguous runs. vals.Length must
        /// not exceed Capacity.
        /// </summary>
        public void MultiplyAdd(int idx, double[] vals, double mul)
        {
            int H = (_head + idx) % Capacity;
            int T = (_head + idx + vals.Length) % Capacity;

            // H >= T means the block wraps. Its tail goes to slots 0..T−1, then T is set to
            // Capacity so the second loop fills H to the end. Example: Capacity 8, H = 6, four
            // values: slots 0 and 1 take vals[2] and vals[3], and slots 6 and 7 take vals[0] and
            // vals[1].
            if (H >= T)
            {
                int Left = _array.Length - H;
                for (int i = 0; i < T; i++)
                {
                    _array[i] += (vals[i + Left] * mul);
                }
                T = Capacity;
            }

            for (int i = H; i < T; i++)
            {
                _array[i] += (vals[i - H] * mul);
            }
        }
    

        /// <summary>
        /// Same result as MultiplyAdd, with the unwrapped run processed four elements at a time.
        /// </summary>
        public void MultiplyAddS(int idx, double[] vals, double mul)
        {
            int H = (_head + idx) % Capacity;
            int T = (_head + idx + vals.Length) % Capacity;

            if (H >= T)
            {
                int Left = _array.Length - H;
                for (int i = 0; i < T; i++)
                {
                    _array[i] += (vals[i + Left] * mul);
                }
                T = Capacity;
            }

            // The four-step unrolled loop below stops at T4, the last whole group of four before
            // T; the one-step loop after it takes the rest.
            int T4 = H + (T - H) / 4 * 4;

            for (int i = H; i < T4;) 
            {
                // The left-hand _array[i] is evaluated before the i++ on the right, so each slot
                // pairs with its own value.
                _array[i] += (vals[i++ - H] * mul);
                _array[i] += (vals[i++ - H] * mul);
                _array[i] += (vals[i++ - H] * mul);
                _array[i] += (vals[i++ - H] * mul);
            }
            for (int i = T4; i < T; i++)
                _array[i] += (vals[i - H] * mul);
            
        }

        /// <summary>
        /// Removes the front value and appends item in one step. Count and the head-tail distance
        /// stay the same.
        /// </summary>
        public double DeqEnq(double item)
        {

            double first = _array[_head];
            _array[_head] = 0;
            _head = (_head + 1) % Capacity;

            _array[_tail] = item;
            _tail = (_tail + 1) % Capacity;


            return first;

        }

        public double Dequeue()
        {
            double first = _array[_head];
            _array[_head] = 0;
            _head = (_head + 1) % Capacity;
            Count--;
            return first;
        }
        public void Enqueue(double item)
        {
            _array[_tail] = item;
            _tail = (_tail + 1) % Capacity;
            Count++;
        }
    }

    /// <summary>
    /// Decimal counterpart of QueueDouble, with the same head-relative indexing and zeroing on
    /// dequeue, but without the MultiplyAdd methods.
    /// </summary>
    public class QueueDecimal
    {
        public decimal[] _array;
        public int Capacity;
        public int Count;
        int _head;
        int _tail;

        public QueueDecimal(int capacity)
        {
            _array = new decimal[capacity];
            Capacity = capacity;
        }

        public void Shift(int count)
        {
            for (int i = 0; i < count; i++)
            {
                _array[_head] = 0;
                _head = (_head + 1) % Capacity;

                _array[_tail] = 0;
                _tail = (_tail + 1) % Capacity;
            }
        }

        public decimal Max()
        {
            decimal max = 0;
            for (int i = 0; i < _array.Length; i++)
            {
                var sa = _array[i];
                if (sa > max) { max = sa; }
            }
            return max;
        }

        public int TranslateHead(int pos)
        {
            return (_head + pos) % Capacity;
        }

        public decimal this[int idx]
        {
            get
            {
                return _array[(_head + idx) % Capacity];
            }

            set
            {
                _array[(_head + idx) % Capacity] = value;
            }
        }

        public decimal DeqEnq(decimal item)
        {

            decimal first = _array[_head];
            _array[_head] = 0;
            _head = (_head + 1) % Capacity;

            _array[_tail] = item;
            _tail = (_tail + 1) % Capacity;


            return first;

        }

        public decimal Dequeue()
        {
            decimal first = _array[_head];
            _array[_head] = 0;
            _head = (_head + 1) % Capacity;

            Count--;

            return first;
        }

        public void Enqueue(decimal item)
        {
            _array[_tail] = item;
            _tail = (_tail + 1) % Capacity;
            Count++;
        }
    }
}
