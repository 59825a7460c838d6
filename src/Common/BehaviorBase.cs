/*
 * Base for behaviors that need the element they are attached to and that element's binding
 * context. Attaching stores the element, copies its context and subscribes to context changes so
 * the copy stays current. Detaching unsubscribes and clears the element.
 */
using System;
using Microsoft.Maui.Controls;

namespace GarreZo.Common
{
	public class BehaviorBase<T> : Behavior<T> where T : BindableObject
	{
		public T AssociatedObject
		{
			get; private set;
		}

		protected override void OnAttachedTo(T bindable)
		{
			base.OnAttachedTo(bindable);
			this.AssociatedObject = bindable;

			if (bindable.BindingContext != null)
			{
				this.BindingContext = bindable.BindingContext;
			}

			bindable.BindingContextChanged += OnBindingContextChanged;
		}

		protected override void OnDetachingFrom(T bindable)
		{
			base.OnDetachingFrom(bindable);
			bindable.BindingContextChanged -= OnBindingContextChanged;
			this.AssociatedObject = null;
		}

		void OnBindingContextChanged(object sender, EventArgs e)
		{
			this.OnBindingContextChanged();
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			this.BindingContext = AssociatedObject.BindingContext;
		}
	}
}
