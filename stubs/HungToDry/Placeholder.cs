// Stand-in for HungToDry.
