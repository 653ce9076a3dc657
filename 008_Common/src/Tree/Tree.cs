using System;
using System.Collections.Generic;
using System.Text;

namespace Common.Tree
{
    /// <summary>
    /// A value with its child trees.
    /// </summary>
    public class Tree<T>
    {
        public T Value { get; set; }
        public List<Tree<T>> Children { get; } = new List<Tree<T>>();

        /// <summary>
        /// One line a node, indented by its depth.
        /// </summary>
        public string Print(Func<T, string> format)
        {
            var sb = new StringBuilder();
            Print(format, 0, sb);
            return sb.ToString();
        }

        private void Print(Func<T, string> format, int depth, StringBuilder sb)
        {
            sb.Append(new string(' ', depth * 2)).Append(format(Value)).Append(Environment.NewLine);
            foreach (var child in Children)
            {
                child.Print(format, depth + 1, sb);
            }
        }
    }
}
