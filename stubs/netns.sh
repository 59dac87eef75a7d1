#!/bin/bash
# Makes (again) network namespace NAME with address ADDR/24 on bridge BRIDGE, which this machine joins as
# BRIDGE_ADDR/24: the hosts on one bridge reach each other and this machine reaches them.
# Usage: netns.sh NAME BRIDGE BRIDGE_ADDR ADDR
set -e
NS=$1 BR=$2
if ! ip link show "$BR" > /dev/null 2>&1; then
  ip link add "$BR" type bridge && ip addr add "$3/24" dev "$BR" && ip link set "$BR" up
fi
ip netns del "$NS" 2> /dev/null || true
ip link del "v-$NS" 2> /dev/null || true
ip netns add "$NS"
ip link add "v-$NS" type veth peer name "e-$NS"
ip link set "e-$NS" netns "$NS" && ip link set "v-$NS" master "$BR" && ip link set "v-$NS" up
ip netns exec "$NS" sh -c "ip addr add $4/24 dev e-$NS && ip link set e-$NS up && ip link set lo up"
